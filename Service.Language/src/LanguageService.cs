using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace Service.Language
{
    /// <summary>
    /// The screens' texts from the strings file shipped with the program (key to text)
    /// </summary>
    public class LanguageService : ILanguageService
    {
        private readonly Dictionary<string, string> strings;

        public LanguageService(string stringsFile)
        {
            strings = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(stringsFile));
        }

        public string GetValue(string key)
        {
            return strings[key];
        }
    }
}
