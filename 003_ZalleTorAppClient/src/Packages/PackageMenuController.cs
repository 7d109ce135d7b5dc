/*
 * Rebuilds the package part of a DevExpress popup menu from PackageCache each time PrepareMenu
 * runs. Fixed entries carry a MenuCommandEnum tag and survive the rebuild; every other link is
 * removed, along with nested submenu items, and then recreated. Backslash-separated package
 * categories become nested submenus, built in a first pass so that package buttons can be placed
 * by category path in a second pass. New top-level entries are inserted before the menu's last
 * link. SetAdvancedVisibility is separate and sets each link's visibility from its MenuCommandEnum
 * tag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DevExpress.XtraBars;
using ZalleTor.App.Client.Runtime;
using ZalleTor.App.CoreAPI.Packages;

namespace ZalleTor.App.Client.Packages
{
    public class PackageMenuController
    {
        internal static void PrepareMenu(PopupMenu popupMenu)
        {
            // Nothing is built until the cache has an actualization time.
            if (PackageCache.Instance.LastActualization == null) return;

            regenerateMenu(popupMenu);
        }

        internal static void SetAdvancedVisibility(PopupMenu popupMenu, bool showAdvanced)
        {
            // These four commands are hidden when showAdvanced is false. Every other link becomes
            // visible, and when showAdvanced is true all links do.
            List<MenuCommandEnum> advancedCommands = new List<MenuCommandEnum>(new MenuCommandEnum[]{ 
                MenuCommandEnum.ShowCoreQueue,
                MenuCommandEnum.ShowLog,
                MenuCommandEnum.RestartService,
                MenuCommandEnum.AgentRestart
            });
            foreach (BarItemLink item in popupMenu.ItemLinks)
            {
                MenuCommandEnum command = (MenuCommandEnum)item.Item.Tag;
                if (!showAdvanced && advancedCommands.Contains(command))
                {
                    item.Item.Visibility = BarItemVisibility.Never;
                }
                else
                {
                    item.Item.Visibility = BarItemVisibility.Always;
                }
            }
        }

        private static void regenerateMenu(PopupMenu popupMenu)
        {
            // BeginUpdate and EndUpdate bracket the rebuild. When disconnected from the service,
            // the menu is only cleared, leaving the fixed entries.
            popupMenu.BeginUpdate();
            clearMenu(popupMenu);
            if (AgentGuiRuntime.Instance.ConnectionState != ConnectionStateEnum.DisconnectedFromService)
            {
                List<UserPackage> packages = PackageCache.Instance.GetPackages();
                if (Logger.Log.IsDebugEnabled) Logger.Log.DebugFormat("Generuji menu pro {0} balíčků...", packages.Count);
                // Submenus must exist before the loop below, because generateMenuButton looks each
                // category up by its full path.
                Dictionary<string, BarSubItem> categories = createSubMenus(popupMenu, packages);
                if (Logger.Log.IsDebugEnabled) Logger.Log.DebugFormat("Vytvořeno {0} kategorií...", categories.Count);
                foreach (UserPackage package in packages)
                {
                    bool enabled;
                    if (isPackageForMenu(package.State, out enabled))
                    {
                        // balíček se má objevit v menu
                        generateMenuButton(popupMenu, categories, package, enabled);
                    }
                }
                if (Logger.Log.IsDebugEnabled) Logger.Log.DebugFormat("Generování menu hotovo.");
            }
            popupMenu.EndUpdate();
        }

        /// <summary>
        /// Returns whether the package appears in the menu, and through enabled whether it can be
        /// clicked. ErrorStructure is shown but disabled.
        /// </summary>
        private static bool isPackageForMenu(UserPackageStateEnum state, out bool enabled)
        {
            // Any state not listed throws ArgumentOutOfRangeException, which propagates out of
            // both createSubMenus and regenerateMenu.
            switch (state)
            {
                case UserPackageStateEnum.ErrorStructure:
                    enabled = false;
                    return true;
                case UserPackageStateEnum.Ready:
                case UserPackageStateEnum.IsInstalled:
                case UserPackageStateEnum.Available:
                case UserPackageStateEnum.IsInInstallQueue:
                case UserPackageStateEnum.InstallationFailed:
                case UserPackageStateEnum.UninstallationFailed:
                case UserPackageStateEnum.DependencyFailed:
                    enabled = true;
                    return true;
                default:
                    throw new ArgumentOutOfRangeException("Neznámý stav balíčku!" + state);
            }
        }


        private static void generateMenuButton(PopupMenu popupMenu, Dictionary<string, BarSubItem> categories, UserPackage package, bool enabled)
        {
            BarButtonItem item = new BarButtonItem(popupMenu.Manager, package.Name);
            // The tag is the package id rather than a MenuCommandEnum, which is what lets
            // clearMenu remove this button on the next rebuild.
            item.Tag = package.PackageId;
            item.Enabled = enabled;
            item.Glyph = IconSupport.GetImageForPackage(package);
            if (String.IsNullOrEmpty(package.Category))
            {
                // Inserting at Count - 1 places the button just before the current last link,
                // which stays at the bottom.
                popupMenu.ItemLinks.Insert(popupMenu.ItemLinks.Count - 1, item);
            }
            else
            {
                // The key is the full category path, such as Office\Tools, which createSubMenus
                // registered.
                BarSubItem category = categories[package.Category];
                category.ItemLinks.Add(item);
            }
        }

        private static void clearMenu(PopupMenu popupMenu)
        {
            // Links are collected first and removed in a second loop, so ItemLinks is not changed
            // while it is being enumerated.
            List<BarItemLink> linksToRemove = new List<BarItemLink>();
            foreach (BarItemLink link in popupMenu.ItemLinks)
            {
                if (!(link.Item.Tag is MenuCommandEnum))
                {
                    // poznáme to podle typu tagu - pokud je to MenuCommandEnum, pak je to jedna z pevných položek
                    linksToRemove.Add(link);
                }
            }

            popupMenu.Manager.BeginUpdate();
            {
                DevExpress.XtraBars.BarItems barItems = popupMenu.Manager.Items;
                foreach (BarItemLink linkToRemove in linksToRemove)
                {
                    // Items inside a category submenu are removed from the manager before the
                    // submenu itself.
                    removeSubItems(barItems, linkToRemove.Item);
                    barItems.Remove(linkToRemove.Item);
                    linkToRemove.Dispose();
                }
                popupMenu.Manager.EndUpdate();//обновить
            }
        }

        private static void removeSubItems(DevExpress.XtraBars.BarItems barItems, BarItem item)
        {
            // Items that are not submenus have nothing nested and return at once. Submenu children
            // are copied to a list before removal, then handled depth-first.
            BarSubItem subItem = item as BarSubItem;
            if (subItem == null) return;
            List<BarItem> children = new List<BarItem>();
            foreach (BarItemLink link in subItem.ItemLinks)
                children.Add(link.Item);
            foreach (BarItem child in children)
            {
                removeSubItems(barItems, child);
                barItems.Remove(child);
            }
        }


        private static Dictionary<string, BarSubItem> createSubMenus(PopupMenu popupMenu, List<UserPackage> packages)
        {
            Dictionary<string, BarSubItem> subMenus = new Dictionary<string, BarSubItem>();
            foreach (UserPackage package in packages)
            {
                bool enabled;
                if (isPackageForMenu(package.State, out enabled) && !String.IsNullOrEmpty(package.Category))
                {
                    // Example: category Office\Tools gives the keys Office and Office\Tools.
                    // Office is inserted into the root menu and Tools is added under it, and a
                    // later package in Office reuses the existing key.
                    string[] levels = package.Category.Split(new char[] { '\\' });
                    StringBuilder path = new StringBuilder();
                    for (int i = 0; i < levels.Length; i++)
                    {
                        // previousPath is read before appending, so it holds the parent key, or is
                        // empty at the first level.
                        string previousPath = path.ToString();
                        if (path.Length > 0)
                            path.Append('\\');
                        path.Append(levels[i]);
                        if (!subMenus.ContainsKey(path.ToString()))
                        {
                            BarSubItem subItem = new BarSubItem(popupMenu.Manager, levels[i]);
                            subItem.Glyph = Properties.Resources.folder;
                            subMenus[path.ToString()] = subItem;
                            if (String.IsNullOrEmpty(previousPath))
                                popupMenu.ItemLinks.Insert(popupMenu.ItemLinks.Count - 1, subItem);
                            else
                            {
                                BarSubItem fatherItem = subMenus[previousPath];
                                fatherItem.AddItem(subItem);
                            }
                        }
                    }
                }
            }

            return subMenus;
        }
    }
}
