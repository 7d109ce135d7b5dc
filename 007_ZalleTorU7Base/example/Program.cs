/*
 * Exercises U7.Base from the command line. It parses the CSV file named by the first argument,
 * reports parser errors and null fields through a ValidationResultCollection, and caches the
 * records by their first field. It then writes the data back, parses that text again and compares
 * the two field by field. The written text is round-tripped through an XmlMemoryConfigManager, and
 * login form texts from App.config and from a built-in localizer are printed. Main returns 1 when
 * the file argument is missing and 0 otherwise.
 */
using System;
using System.IO;
using ZalleTor.U7.Base.Cache;
using ZalleTor.U7.Base.Configurer;
using ZalleTor.U7.Base.FormLogin;
using ZalleTor.U7.Base.Localization;
using ZalleTor.U7.Base.Utility.Csv;
using ZalleTor.U7.Base.Utility.Csv.Structure;
using ZalleTor.U7.Base.Validation;

namespace ZalleTor.U7.Example
{
    /// <summary>
    /// Example for U7.Base: reads a CSV file, writes it back, keeps it in a config manager,
    /// validates and caches its records and shows the login form texts.
    /// </summary>
    class Program
    {
        class RecordCache : GenericCache<string, CsvRecord>
        {
        }

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("U7.Example.exe <file.csv> [separator] [language]");
                return 1;
            }
            // The separator defaults to a comma, and only the first character of that argument is
            // used. The language argument is optional.
            char separator = args.Length > 1 ? args[1][0] : ',';
            string language = args.Length > 2 ? args[2] : "";

            // CSV read, with the errors and their positions
            string text = File.ReadAllText(args[0]);
            CsvData data = CsvManager.Read(text, false, separator);
            ValidationResultCollection validation = new ValidationResultCollection();
            // CsvManager.Errors is read right after each Read call.
            foreach (CsvParserError error in CsvManager.Errors)
            {
                Console.WriteLine("Error {0} at line {1}, field {2}, position {3} ({4}, {5})", error.ErrorType,
                    error.LineNumber, error.ColumnNumber, error.CharacterPosition, error.ParsingMode, error.ReadingMode);
                // Each parser error is also added as a validation error under the key "line N".
                validation.AddError("line " + error.LineNumber, error.ErrorType.ToString());
            }
            RecordCache cache = new RecordCache();
            for (int i = 0; i < data.Records.Count; i++)
            {
                CsvRecord record = data.Records[i];
                Console.WriteLine("Record {0}: {1}", i + 1, string.Join(" | ", record.Fields.ConvertAll(f => f == null ? "<null>" : "[" + f + "]")));
                for (int j = 0; j < record.Fields.Count; j++)
                {
                    if (record.Fields[j] == null)
                    {
                        // A null field is added as a Warning under "record N", with record and
                        // field numbers counted from 1.
                        validation.AddError("record " + (i + 1), "field " + (j + 1) + " is empty", ErrorTypeEnum.Warning);
                    }
                }
                // Records are cached under their first field, and a null first field is taken as
                // an empty key.
                cache.SetCachedData(record.Fields[0] ?? "", record);
            }
            foreach (ValidationResult result in validation.Values)
            {
                Console.WriteLine("Validation {0}: {1} ({2})", result.Property, string.Join("; ", result.ErrorMesages), result.ErrorType);
            }
            Console.WriteLine("Cached records: {0}", cache.GetAllData().Count);

            // CSV write and read back
            string written = CsvManager.Write(data, separator.ToString());
            Console.WriteLine("Written:");
            Console.Write(written);
            CsvData back = CsvManager.Read(written, false, separator);
            // The round trip can hold only if the second parse reports no errors and gives the
            // same number of records.
            bool same = back.Records.Count == data.Records.Count && CsvManager.Errors.Count == 0;
            for (int i = 0; same && i < data.Records.Count; i++)
            {
                same = string.Join("\u0001", back.Records[i].Fields.ConvertAll(f => f ?? "\u0002")) == string.Join("\u0001", data.Records[i].Fields.ConvertAll(f => f ?? "\u0002"));
            }
            Console.WriteLine("Read back the same: {0}", same);

            // config manager save and load
            XmlMemoryConfigManager config = new XmlMemoryConfigManager(null);
            // The saved XmlData is passed to a second manager to check that the int and the
            // written CSV text come back after LoadConfig.
            config.SetString("csv", written);
            config.SetInt("records", data.Records.Count);
            config.SaveConfig();
            Console.WriteLine("Config XML: {0}", config.XmlData);
            XmlMemoryConfigManager loaded = new XmlMemoryConfigManager(config.XmlData);
            loaded.LoadConfig();
            Console.WriteLine("Config loaded: records = {0}, csv the same: {1}", loaded.GetInt("records"), loaded.GetString("csv") == written);

            // login form texts from App.config, and the built-in localizers
            FormLoginLocalizationController.FillLocalizedDatas(language);
            Console.WriteLine("Login texts from App.config ({0}, languages {1}): {2} / {3}", FormLoginLocalizationController.LanguageId,
                string.Join(",", FormLoginLocalizationController.GetLanguages()),
                AbstractLocalizer<FormLoginLocalizerEnum>.Active.GetLocalizedString(FormLoginLocalizerEnum.LabelCaption),
                AbstractLocalizer<FormLoginLocalizerEnum>.Active.GetLocalizedString(FormLoginLocalizerEnum.ButtonLogin));
            // The built-in localizer is English for "en" and Czech for any other language
            // argument.
            AbstractLocalizer<FormLoginLocalizerEnum> builtIn = language == "en" ? (AbstractLocalizer<FormLoginLocalizerEnum>)new FormLoginLocalizerEnglish() : new FormLoginLocalizerCzech();
            Console.WriteLine("Built-in login caption: {0}", builtIn.GetLocalizedString(FormLoginLocalizerEnum.LabelCaption));
            return 0;
        }
    }
}
