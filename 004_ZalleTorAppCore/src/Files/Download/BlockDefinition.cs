
namespace ZalleTor.App.Core.Files.Download
{
    /// <summary>
    /// Definuje požadavek na data při stahování z více míst.
    /// </summary>
    internal class BlockDefinition
    {
        /// <summary>
        /// Cesta k souboru na vzdáleném FTP disku.
        /// </summary>
        private string sourceFilePath;

        /// <summary>
        /// Cílová cesta k souboru na stroji.
        /// </summary>
        private string targetFilePath;

        /// <summary>
        /// Pozice v souboru, od kterého čteme.
        /// </summary>
        private long start;

        /// <summary>
        /// Velikost dat k přenosu.
        /// </summary>
        private int size;

        /// <summary>
        /// Získává nebo nastavuje cestu k souboru na vzdáleném FTP disku.
        /// </summary>
        public string SourceFilePath
        {
            get { return sourceFilePath; }
            set { sourceFilePath = value; }
        }

        /// <summary>
        /// Získává nebo nastavuje cílová cesta k souboru na stroji.
        /// </summary>
        public string TargetFilePath
        {
            get { return targetFilePath; }
            set { targetFilePath = value; }
        }

        /// <summary>
        /// Získává nebo nastavuje pozici v souboru, od kterého čteme.
        /// </summary>
        public long Start
        {
            get { return start; }
            set { start = value; }
        }

        /// <summary>
        /// Získává nebo nastavuje velikost dat k přenosu.
        /// </summary>
        public int Size
        {
            // Size is an int while Start is a long, so one block can cover a large file's offsets
            // but can carry at most int.MaxValue bytes.
            get { return size; }
            set { size = value; }
        }
    }
}
