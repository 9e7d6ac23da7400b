// Stand-in for the support app's program HPSF.exe (not part of the product). "/L Analysis" runs
// the analysis: it marks it under way in HKLM\SOFTWARE\Hewlett-Packard\HPActiveSupport\HPSF\
// Progress, AnalysisStep (which the link handler watches), and finished ("0") three seconds later.
using System.Threading;
using Microsoft.Win32;

class HPSF
{
    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "/L" && args[1] == "Analysis")
        {
            SetAnalysisStep("50");
            Thread.Sleep(3000);
            SetAnalysisStep("0");
        }
        return 0;
    }

    static void SetAnalysisStep(string step)
    {
        // closed at once, so that the value is written where other programs read it
        using (RegistryKey progress = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Hewlett-Packard\HPActiveSupport\HPSF\Progress"))
        {
            progress.SetValue("AnalysisStep", step);
        }
    }
}
