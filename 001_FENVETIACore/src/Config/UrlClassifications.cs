using System.Collections.ObjectModel;

namespace FENVETIA.Core.Config
{
    /// <summary>
    /// The URL list of <see cref="Classifications"/>, which also reads the legacy
    /// url_classifications.json.
    /// </summary>
    public static class UrlClassifications
    {
        public static ObservableCollection<string> Items => Classifications.For("URL");

        public static string Add(string name) => Classifications.Add("URL", name);

        public static bool Remove(string name) => Classifications.Remove("URL", name);

        public static bool Move(string name, int delta) => Classifications.Move("URL", name, delta);
    }
}
