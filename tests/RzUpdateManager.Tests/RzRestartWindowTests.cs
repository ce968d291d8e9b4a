/*
 * Shows the restart prompt on a new STA thread and answers it from a WinForms timer on that same
 * thread. The timer finds the open RzRestartWindow, reads its label_title, and clicks the named
 * button. The answer and title are handed back once the thread ends.
 */
using System.Threading;
using System.Windows.Forms;

using Xunit;

namespace Ixtelin.UpdateManager.Tests
{
    public class RzRestartWindowTests
    {
        [Fact]
        public void RestartPromptIsTrueOnlyForRestartNow()
        {
            string title = null;
            Assert.True(Answer("button_restart", "Caption", "Message", ref title));
            Assert.Equal("Caption", title);
            Assert.False(Answer("button_nothanks", null, null, ref title));
            // A null caption gives the title RESTART.
            Assert.Equal("RESTART", title);
        }

        /// <summary>
        /// Shows the restart prompt and clicks aButton on it
        /// </summary>
        static bool Answer(string aButton, string aCaption, string aMessage, ref string aTitle)
        {
            bool answer = false;
            string title = null;
            Thread thread = new Thread(() =>
            {
                // This timer ticks on this thread's message loop, which runs while
                // ShowRestartWindow waits for an answer.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += (sender, e) =>
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        if (form is RzRestartWindow)
                        {
                            // Stopping first keeps a later tick from clicking a second time.
                            timer.Stop();
                            title = form.Controls["label_title"].Text;
                            ((Button)form.Controls[aButton]).PerformClick();
                            break;
                        }
                    }
                };
                timer.Start();
                answer = RzRestartWindow.ShowRestartWindow(aCaption, aMessage);
            });
            // WinForms windows need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Bounded, so an unanswered prompt fails the test instead of hanging it.
            Assert.True(thread.Join(30000));
            aTitle = title;
            return answer;
        }
    }
}
