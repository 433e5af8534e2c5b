/*
 * Sets a WPF label's text from any thread by queuing the assignment on that label's dispatcher.
 */
using System.Windows.Controls;

namespace GURU2.Utilities
{
    public class Threadsafe
    {
        private delegate void
        UpdateLabel_Delegate(Label lbl, string text);

        public static void UpdateLabel(Label lbl, string text)
        {
            // BeginInvoke returns without waiting, so the label changes only after the UI thread
            // runs the queued call.
            lbl.Dispatcher.BeginInvoke(
                   new UpdateLabel_Delegate(UpdateLabel_Threadsafe),
                   new object[] { lbl, text }
            );
        }
        private static void UpdateLabel_Threadsafe(Label lbl, string text)
        {
            lbl.Content = text;
        }
    }
}
