/*
 * Looks up screen text by key; LanguageService throws for unknown keys.
 */
namespace Service.Language
{
    public interface ILanguageService
    {
        string GetValue(string key);
    }
}
