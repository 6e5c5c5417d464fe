namespace GARVARIA.UI.ViewModels
{
    public class SymbolSuggestion
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Null unless a description is passed to the constructor.
        /// </summary>
        public string Description { get; set; }

        public SymbolSuggestion(string name, string description = null)
        {
            // The argument overwrites the empty default, so passing null leaves Name null.
            Name = name;
            Description = description;
        }
    }
}
