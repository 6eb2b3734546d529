/*
 * Thin adapter that forwards completion and error requests to the HQL intellisense Engine and
 * returns its lists unchanged.
 */
using Microsoft.WindowsAzure.HDIStudio.Business.Intellisense.Compile;
using Microsoft.WindowsAzure.HDIStudio.VsExtension.HQLLanguageService.Intellisense;
using Microsoft.WindowsAzure.HDIStudio.VsExtension.HQLLanguageService.SyntaxHighlight;
using System.Collections.Generic;

namespace HQLLanguageServiceWrapper
{
    class HQLLanguageServiceWrapper
    {
        public HQLLanguageServiceWrapper()
        {

        }

        public List<HiveToken> GetCompletionList(string filePath, string fullCode, int codeLength, string token)
        {
            // Completion goes through Engine.Instance, while errors below come from a static
            // Engine method.
            return Engine.Instance.GetCompletionList(filePath, fullCode, codeLength, token);
        }

        public List<CompileError> GetErrorList(string path, string source)
        {
            return Engine.GetSemanticErrors(path, source);
        }
    }
}
