/*
 * Routes each notification both into the GUI log cache and to a tray balloon tip through one
 * shared instance. The two Display overloads translate between ToolTipIcon and
 * GuiLogCacheItem.Level so both sinks get a matching severity, and the Info, Warning and Error
 * shortcuts use the ToolTipIcon overload. Init stores the icon and the synchronization context of
 * its calling thread. showBalloon posts the balloon to that context, so callers on other threads
 * never touch the icon directly.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using ZalleTor.App.Client.Runtime.Log;
using ZalleTor.App.CoreAPI.Log;

namespace ZalleTor.App.Client {
  //------------------------------------------------------
  //
  // Singleton pro zobrazovani oznameni
  //
  //------------------------------------------------------
  public class Notifier : IDisposable {
    // instance tridy
    private static Notifier instance = new Notifier();

    /// <summary>
    /// Tray icon given to Init; null before Init and after Dispose.
    /// </summary>
    private NotifyIcon notifyIcon;

    // vlakno ikony: bubliny ukazuje jen ono (Mono jinak bublinu jineho vlakna nikdy nezavre)
    private SynchronizationContext uiContext;

    // singleton
    public static Notifier Instance {
      get { return instance; }
    }

    // ctor
    private Notifier() {}

    // inicializace
    public void Init(NotifyIcon icon) {
      notifyIcon = icon;
      // Init must run on the thread that owns the icon, because balloons are later posted to
      // whatever context is current here.
      uiContext = SynchronizationContext.Current;
    }

    public void DisplayInfo(string caption, string message) {
      Display(caption, message, ToolTipIcon.Info);
    }

    public void DisplayWarning(string caption, string message) {
      Display(caption, message, ToolTipIcon.Warning);
    }

    public void DisplayError(string caption, string message) {
      Display(caption, message, ToolTipIcon.Error);
    }

    /// <summary>
    /// Severity is mapped from the level; a level outside the three cases gets ToolTipIcon.None,
    /// but the unmapped level itself still goes to the cache.
    /// </summary>
    public void Display(string caption, string message, GuiLogCacheItem.Level level) {
      ToolTipIcon tipIcon;
      switch (level) {
        case GuiLogCacheItem.Level.Info:
          tipIcon = ToolTipIcon.Info;
          break;
        case GuiLogCacheItem.Level.Warning:
          tipIcon = ToolTipIcon.Warning;
          break;
        case GuiLogCacheItem.Level.Error:
          tipIcon = ToolTipIcon.Error;
          break;
        default:
          tipIcon = ToolTipIcon.None;
          break;
      }
      if (Logger.Log.IsDebugEnabled) {
        Logger.Log.DebugFormat("Notifier.Display() level = {0}, caption = {1}, message = {2}",
                               level.ToString(), caption, message);
      }
      GuiLogCache.Instance.AddGuiItem(message, level);
      // Notifications go through the GUI log cache before the balloon is shown, so every message
      // reaches the on-screen log. Init must have supplied the icon first.
      showBalloon(caption, message, tipIcon);
    }

    /// <summary>
    /// Reverse mapping: anything other than Warning or Error, including ToolTipIcon.None, is cached
    /// as Info while the balloon keeps the given icon.
    /// </summary>
    public void Display(string caption, string message, ToolTipIcon icon) {
      GuiLogCacheItem.Level level;
      switch (icon) {
        case ToolTipIcon.Warning:
          level = GuiLogCacheItem.Level.Warning;
          break;
        case ToolTipIcon.Error:
          level = GuiLogCacheItem.Level.Error;
          break;
        default:
          level = GuiLogCacheItem.Level.Info;
          break;
      }
      if (Logger.Log.IsDebugEnabled) {
        Logger.Log.DebugFormat("Notifier.Display() level = {0}, caption = {1}, message = {2}",
                               level.ToString(), caption, message);
      }
      GuiLogCache.Instance.AddGuiItem(message, level);
      showBalloon(caption, message, icon);
    }

    // PingJob hlasi z vlakna scheduleru: bublina se preda vlaknu ikony.
    private void showBalloon(string caption, string message, ToolTipIcon icon) {
      // The posted lambda captures this local, so it uses the icon set when the call was made even
      // if Dispose clears the field later.
      NotifyIcon target = notifyIcon;
      // Post returns at once; the balloon is shown later on the icon's thread, with a 250 ms
      // timeout.
      uiContext.Post(state => target.ShowBalloonTip(250, caption, message, icon), null);
    }

    /// <summary>
    /// Clears the static instance as well, so Instance returns null from here on.
    /// </summary>
    public void Dispose() {
      notifyIcon = null;
      instance = null;
    }
  }
}
