/*
 * Shows the group chat as one tab per chat group of the signed-in user, and keeps each tab's
 * messages and acknowledgement state in step with data handed in from the client's poll thread.
 * InitializeChatTabs rebuilds the tabs from Client's group lists. DataReceived moves incoming data
 * onto the UI thread and routes it by recipient. Dock and Undock move the same tab control between
 * this window and a host frame.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GURU.Core.ALPACAS;

namespace GURU2
{
    /// <summary>
    /// The ALPACAS chat: one ChatTab per chat group. Its tab control can be lent to a frame of the
    /// main window (Dock) and taken back (Undock). Closing only hides the window.
    /// </summary>
    public partial class ChatWindow : Window
    {
        public bool isDocked = false;
        /// <summary>
        /// Kept in the same order as tcChat.Items; each ChatTab holds its TabItem and the group ID
        /// used to route messages.
        /// </summary>
        private readonly List<ChatTab> Tabs = new List<ChatTab>();

        public ChatWindow()
        {
            InitializeComponent();
            InitializeChatTabs();
        }

        public void InitializeChatTabs()
        {
            tcChat.Items.Clear();
            Tabs.Clear();
            // Signed out leaves the window with no tabs. Names and IDs are read at the same index,
            // so the two Client lists must have the same length and order.
            if (!Client.Authenticated) return;
            for (int i = 0; i < Client.ChatGroupNames.Count; i++)
            {
                TabItem item = new TabItem { Header = Client.ChatGroupNames[i] };
                tcChat.Items.Add(item);
                Tabs.Add(new ChatTab((byte)ChatTarget.Group, Client.ChatGroupIDs[i], item));
            }
            if (tcChat.Items.Count > 0) tcChat.SelectedIndex = 0;
        }

        /// <summary>
        /// Shows new messages and applies acknowledgement changes; a message already shown (e.g.
        /// from an archive request) is only updated.
        /// </summary>
        public void DataReceived(List<ChatMessage> messages, List<ACKRequest> ack_requests, List<ACKResponse> ack_responses)
        {
            // Invoke blocks the calling thread until the UI thread has applied the whole batch, so
            // tabs and their message lists are only touched on the UI thread.
            Dispatcher.Invoke(() =>
            {
                foreach (ChatMessage message in messages)
                {
                    ChatTab tab = Tabs.FirstOrDefault(t => t.RecipientID == message.RecipientID);
                    if (tab == null) continue;
                    // Matched by message ID, so a message delivered twice gets only one entry.
                    UIChatMessage entry = tab.Messages.FirstOrDefault(x => x.MessageID == message.ID);
                    if (entry == null)
                    {
                        tab.AddMessage(message);
                        tab.UpdateMessage(message);
                    }
                    else
                    {
                        entry.Message.ACKRequests = message.ACKRequests;
                        tab.UpdateMessage(entry.Message);
                    }
                }
                foreach (ACKRequest request in ack_requests)
                {
                    // A request replaces any earlier one with the same ID and the list is
                    // re-sorted, so requests that arrive in any order end up unique and in
                    // ascending ID order.
                    Update(x => x.MessageID == request.MessageID, m =>
                    {
                        m.ACKRequests.RemoveAll(r => r.ID == request.ID);
                        m.ACKRequests.Add(request);
                        m.ACKRequests.Sort((a, b) => a.ID.CompareTo(b.ID));
                    });
                }
                foreach (ACKResponse response in ack_responses)
                {
                    // A response names a request, not a message, so the message is found by
                    // searching every message's requests for that request ID.
                    Update(x => x.Message.ACKRequests.Any(r => r.ID == response.RequestID), m => m.ACKRequests.First(r => r.ID == response.RequestID).ACKed = true);
                }
            });
        }

        /// <summary>
        /// Applies change to the first matching entry in every tab and redraws it; tabs with no
        /// match are skipped.
        /// </summary>
        private void Update(System.Func<UIChatMessage, bool> match, System.Action<ChatMessage> change)
        {
            foreach (ChatTab tab in Tabs)
            {
                UIChatMessage entry = tab.Messages.FirstOrDefault(match);
                if (entry == null) continue;
                change(entry.Message);
                tab.UpdateMessage(entry.Message);
            }
        }

        /// <summary>
        /// Takes the tab control out of this window (once) and returns it for the frame.
        /// </summary>
        public TabControl Dock()
        {
            if (!isDocked)
            {
                grdMain.Children.Remove(tcChat);
                isDocked = true;
                Hide();
            }
            return tcChat;
        }

        public void Undock(TabControl tabs)
        {
            grdMain.Children.Add(tabs);
            isDocked = false;
        }

        /// <summary>
        /// Cancelling keeps the window and its tabs alive so it can be shown or docked again.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
