// Generated part of the add-in, in the shape that the stand-in VSTO runtime (stubs/Office) loads.
namespace CodedSlide
{
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {
        internal Microsoft.Office.Interop.PowerPoint.Application Application;

        public ThisAddIn(Microsoft.Office.Interop.PowerPoint.Application application)
        {
            this.Application = application;
            Globals.ThisAddIn = this;
            this.InternalStartup();
        }
    }

    internal sealed partial class Globals
    {
        private Globals()
        {
        }

        internal static ThisAddIn ThisAddIn { get; set; }
    }
}
