/*
 * Builds and shows modal WinForms prompts with a localized message, an optional stretched picture
 * and one button that closes the dialog. CreateOkPrompt and CreateOkPromptWithPicture call
 * CustomPrompt, block on ShowDialog, then dispose the form. CustomPrompt stores each new form in
 * the static myForm field, and the button's click handler closes whatever form that field holds.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace CDM
{
    public static class PopWindow
    {
        // Create a Form
        private static Form myForm = new Form();

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern void SetForegroundWindow(IntPtr hwnd);

        public static void CreateOkPrompt(string formText, uint promptID, string promptText, string buttonText)
        {
            // Passing null as imagePath skips the picture box, so the zero image ID is never used.
            Form confirmDialog = CustomPrompt(formText, promptID, promptText, buttonText, 0, null);

            confirmDialog.ShowDialog();
            confirmDialog.Dispose();
        }

        public static void CreateOkPromptWithPicture(string formText, uint promptID, string promptText, string buttonText, uint imageID, string imagePath)
        {
            Form confirmDialog = CustomPrompt(formText, promptID, promptText, buttonText, imageID, imagePath);

            confirmDialog.ShowDialog();
            confirmDialog.Dispose();
        }

        public static Form CustomPrompt(string formText, uint promptID, string promptText, string buttonText, uint imageID, string imagePath)
        {
            // Overwrites the shared field that CloseForm_Click closes, so the returned form must
            // be the one shown before the next call.
            myForm = new Form();
            myForm.Text = formText;
            myForm.AutoScaleDimensions = new SizeF(6F, 13F);
            myForm.AutoScaleMode = AutoScaleMode.Font;
            myForm.ClientSize = new System.Drawing.Size(386, 382);
            myForm.StartPosition = FormStartPosition.CenterScreen;
            // Reading Handle forces the window handle to be created before the form is shown.
            SetForegroundWindow(myForm.Handle);
            // Layout is suspended while controls are added, then resumed at the end without
            // forcing an immediate layout pass.
            myForm.SuspendLayout();

            // Create a button
            Button myButton = AddButton(buttonText);
            myForm.Controls.Add(myButton);
            // As AcceptButton, the button is also clicked by Enter, which closes the prompt.
            myForm.AcceptButton = myButton;

            // ADD Label
            Label myLabel = AddLabel(promptID, promptText);
            myForm.Controls.Add(myLabel);

            // The picture is optional; with a null path, imageID is ignored.
            if (imagePath != null)
            {
                //Add Image
                PictureBox myPictureBox = AddPictureBox(imageID, imagePath);
                myForm.Controls.Add(myPictureBox);
            }

            myForm.ResumeLayout(false);

            return myForm;
        }

        //
        // Subfunctions (to be used only from functions above)
        //
        private static Label AddLabel(uint promptID, string promptText)
        {
            // Text is looked up by promptID through CDMOut.getResourceString, passing promptText
            // and the "locale" option.
            return new Label()
            {
                Text = CDMOut.getResourceString<string>(promptID, "", promptText, DiagManager.getOption<string>("locale")),
                Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0),
                Location = new System.Drawing.Point(12, 9),
                Size = new System.Drawing.Size(358, 96),
            };
        }
        private static PictureBox AddPictureBox(uint imageID, string imagePath)
        {
            // The image location is resolved the same way, from imageID, imagePath and the
            // "ImageLocale" option.
            return new PictureBox()
            {
                Location = new System.Drawing.Point(27, 108),
                Name = "picImage",
                Size = new System.Drawing.Size(326, 202),
                ImageLocation = CDMOut.getResourceString<string>(imageID, "", imagePath, DiagManager.getOption<string>("ImageLocale")),
                TabIndex = 1,
                TabStop = false,
                SizeMode = PictureBoxSizeMode.StretchImage
            };
        }

        private static Button AddButton(String ButtonText)
        {
            Button myButton = new Button();
            myButton.Text = ButtonText;
            myButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            myButton.Location = new System.Drawing.Point(144, 327);
            myButton.Size = new System.Drawing.Size(99, 43);
            myButton.TabIndex = 2;
            myButton.UseVisualStyleBackColor = true;
            // The handler closes the shared myForm rather than the button's own parent form.
            myButton.Click += new System.EventHandler(CloseForm_Click);

            return myButton;
        }
        private static void CloseForm_Click(object sender, EventArgs e)
        {
            myForm.Close();
        }
    }
}
