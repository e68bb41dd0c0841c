/*
 * Defines the "count" subtest, which takes a count from 1 to 10 and a unit of items or boxes, logs
 * a localizable "Counted" result line and returns the count and unit as attempt data. With -fail
 * it throws after logging, carrying the same data, so the framework retries it and finally reports
 * code 1002. The lifecycle overrides only write debug lines, which show which framework events
 * fired and in what order.
 */
using CDM;
using static CDM.DataCollection;

namespace ExampleSubtests
{
    /// <summary>
    /// Counts the given number of items and reports the count; -fail makes every attempt fail.
    /// </summary>
    public class CountDiag : Diag
    {
        /// <summary>
        /// Code of the result line, and the key a message file uses to give its text, as in
        /// "1001=...".
        /// </summary>
        public const uint COUNTED = 1001;
        /// <summary>
        /// Code of the exception thrown under -fail; it becomes the TestFailed code of the run.
        /// </summary>
        public const uint COUNT_FAILED = 1002;

        public CountDiag() : base("count", "Counts items of a unit and reports the count.")
        {
            // Defaults to 3. A value outside 1..10, such as 11, is rejected before run is called.
            declareArgument<uint>("items", 3, "The number of items to count", new ComparableConstraint<uint>(1, 10));
            declareArgument<string>("unit", "items", "The unit of the items", new SetConstraint<string>("items", "boxes"));
            // GuiHidden sets only the GUI_Hidden mark in the catalog; the Hidden mark stays False.
            declareArgument<bool>("fail", false, "if true, every attempt fails", ArgVisibility.GuiHidden);
        }

        public override AttemptInfo run()
        {
            uint items = getArgument<uint>("items");
            string unit = getArgument<string>("unit");
            // "Counted %s" is the fallback text when no message file gives 1001; %s takes the
            // joined value, so -items=4 -unit=boxes logs "Counted 4 boxes".
            CDMOut.LogMessage(COUNTED, CDMOut.getResourceString(COUNTED, items + " " + unit, "Counted %s"), CDMOutLogOption.Results);
            if (DiagManager.Debug())
                CDMOut.Debug("count: counting " + items + " " + unit);

            AttemptInfo info = new AttemptInfo();
            info.addInfo("items", items);
            info.addInfo("unit", unit);
            // The info is filled before the throw so that a failed attempt still records items and
            // unit.
            if (getArgument<bool>("fail"))
                throw new CDMException(COUNT_FAILED, "count failed after " + DataCollection.TriesAttempted() + " earlier attempts", info);
            return info;
        }

        public override void onRetry(uint retry_num)
        {
            CDMOut.Debug("count: onRetry " + retry_num);
        }

        public override void onTestPassed()
        {
            CDMOut.Debug("count: onTestPassed");
        }

        public override void onTestFailed(CDMException failure)
        {
            CDMOut.Debug("count: onTestFailed " + failure.getCode());
        }

        public override void onTestStarted()
        {
            CDMOut.Debug("count: onTestStarted");
        }

        public override void onTestAborted()
        {
            CDMOut.Debug("count: onTestAborted");
        }
    }
}
