using System.Xml.Serialization;

namespace ZalleTor.App.Core.Packages.Registry
{
    /// <summary>
    /// Stav položky v registru.
    /// </summary>
    [XmlType("state")]
    public enum RegistryItemStateEnum
    {
        /// <summary>
        /// Nainstalováno.
        /// </summary>
        Installed,

        /// <summary>
        /// Selhala instalace.
        /// </summary>
        InstallationFailed,

        /// <summary>
        /// Selhala deinstalace.
        /// </summary>
        UninstallationFailed,

        /// <summary>
        /// Chybná definice
        /// </summary>
        WrongDefinition,

        /// <summary>
        /// Selhala instalace závislosti.
        /// </summary>
        DependencyFailed
    }
}
