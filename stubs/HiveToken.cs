// Stand-in for the HiveQL language engine's token, which can't be had here: only what the
// completion reply carries.
namespace Microsoft.WindowsAzure.HDIStudio.VsExtension.HQLLanguageService.SyntaxHighlight
{
    public class HiveToken
    {
        public string Text { get; set; }

        /// <summary>
        /// "Keyword" or "Identifier".
        /// </summary>
        public string Kind { get; set; }
    }
}
