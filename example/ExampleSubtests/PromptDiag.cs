/*
 * Defines the "prompt" subtest, which opens an OK window titled ExampleDiag showing the required
 * -text. When -image is not empty, the window also shows that picture. The attempt passes with no
 * extra data once the prompt call returns. The lifecycle overrides only write debug lines.
 */
using CDM;
using static CDM.DataCollection;

namespace ExampleSubtests
{
    /// <summary>
    /// Shows a window with the given text, and a picture when -image is given, until OK is pressed.
    /// </summary>
    public class PromptDiag : Diag
    {
        /// <summary>
        /// Code passed with the text of the window.
        /// </summary>
        public const uint PROMPT_TEXT = 2001;
        /// <summary>
        /// Code passed with the picture path. A message file section named by -imagelocale can map
        /// 2002 to a picture; the run then passes even when -image names a missing file.
        /// </summary>
        public const uint PROMPT_IMAGE = 2002;

        public PromptDiag() : base("prompt", "Shows a text, and optionally a picture, in a window until OK is pressed.")
        {
            // Required, so a run without -text fails with ArgumentRequired before run is called.
            declareArgument<string>("text", "", "The text to show", ArgRequirement.Required);
            declareArgument<string>("image", "", "The path of a picture to show below the text");
        }

        public override AttemptInfo run()
        {
            string text = getArgument<string>("text");
            string image = getArgument<string>("image");
            // The empty default means no -image was given, and the plain prompt is shown.
            if (image == "")
                PopWindow.CreateOkPrompt("ExampleDiag", PROMPT_TEXT, text, "OK");
            else
                PopWindow.CreateOkPromptWithPicture("ExampleDiag", PROMPT_TEXT, text, "OK", PROMPT_IMAGE, image);
            // Closing the window with OK is the whole check, so the attempt carries no data of its
            // own.
            return DataCollection.BasicPassedAttempt;
        }

        public override void onRetry(uint retry_num)
        {
            CDMOut.Debug("prompt: onRetry " + retry_num);
        }

        public override void onTestPassed()
        {
            CDMOut.Debug("prompt: onTestPassed");
        }

        public override void onTestFailed(CDMException failure)
        {
            CDMOut.Debug("prompt: onTestFailed " + failure.getCode());
        }

        public override void onTestStarted()
        {
            CDMOut.Debug("prompt: onTestStarted");
        }

        public override void onTestAborted()
        {
            CDMOut.Debug("prompt: onTestAborted");
        }
    }
}
