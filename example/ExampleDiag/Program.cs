/*
 * Runs the diagnostics chosen by args among DiagManager's available subtests, exiting 0 when
 * runDiags returns true and 1 otherwise.
 */
using CDM;

namespace ExampleDiag
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return DiagManager.runDiags("ExampleDiag", args, DiagManager.AvailableDiags()) ? 0 : 1;
        }
    }
}
