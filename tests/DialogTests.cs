using System.Windows.Forms;
using Xunit;

namespace Atlas.Tests
{
    /// <summary>
    /// The dialog that Atlas shows in place of the system message box.
    /// </summary>
    public class DialogTests
    {
        [Fact]
        public void EscapeAnswersCancelWhenTheDialogHasACancelButton()
        {
            using (var dialog = MessageBox.Create(null, "Save changes?", "Unsaved changes", MessageBoxButtons.YesNoCancel, MessageBoxDefaultButton.Button1))
                Assert.Equal(DialogResult.Cancel, ((Button)dialog.CancelButton).DialogResult);
        }
    }
}
