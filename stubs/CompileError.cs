// Stand-in for the HiveQL language engine's compile error, which can't be had here: only what the
// error list reply carries.
namespace Microsoft.WindowsAzure.HDIStudio.Business.Intellisense.Compile
{
    public class CompileError
    {
        public string Message { get; set; }

        /// <summary>
        /// Line and column are counted from 1.
        /// </summary>
        public int Line { get; set; }

        public int Column { get; set; }
    }
}
