/*
 * Builds and drives one WPF chat tab: the constructor lays out a scrolling message list above a
 * text box, an acknowledgement check box and a Send button inside the supplied TabItem. AddMessage
 * renders each incoming ChatMessage as a TextBlock. Content that starts with a zero character is
 * read as a metadata command whose second character selects an action on deployments or
 * annotations. Plain text gets URL extraction instead. Every entry also gets a context menu whose
 * items carry their payload in Tag for the click handlers. UpdateMessage later finds the entry by
 * message ID and adds acknowledgement dots or an ACK button below it, with UIChatMessage holding
 * those per-message controls.
 */
namespace GURU2
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Windows;
    using System.Windows.Controls;
    using GURU.Core.ALPACAS;

    /// <summary>
    /// One conversation view bound to a single recipient; Messages and the children of SP grow
    /// together, one entry per AddMessage call.
    /// </summary>
    public class ChatTab
    {
        /// <summary>
        /// Cast to ChatTarget when sending, so it must hold a value that enum defines for the
        /// recipient kind.
        /// </summary>
        public byte RecipientType;
        /// <summary>
        /// Sent as the target ID, and also packed into removal menu payloads so a shared removal
        /// goes back to this same recipient.
        /// </summary>
        public long RecipientID;
        public TabItem Tab;

        public ScrollViewer SV;
        public StackPanel SP;
        public TextBox TB;
        public CheckBox CB;
        public Button BT;
        /// <summary>
        /// Kept in the order messages were added; AddMessage reads the last one to decide
        /// auto-scroll, and UpdateMessage searches it by MessageID.
        /// </summary>
        public List<UIChatMessage> Messages = new List<UIChatMessage>();

        /// <summary>
        /// Takes over the content of the given tab, replacing whatever it held, and builds every
        /// control before returning, so the fields are non-null once construction ends.
        /// </summary>
        public ChatTab(byte RecipientType, long RecipientID, TabItem host)
        {
            this.RecipientType = RecipientType;
            this.RecipientID = RecipientID;
            Tab = host;
            Tab.PreviewMouseUp += ChatTab_PreviewMouseUp;

            Grid grid = new Grid();

            SV = new ScrollViewer();
            SV.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            SV.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            SV.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
            // The 52-pixel bottom margin leaves room for the 48-high input box and its 2-pixel
            // margin beneath the message list.
            SV.Margin = new Thickness(2, 2, 2, 52);

            Tab.Content = grid;
            grid.Children.Add(SV);

            TB = new TextBox();
            // The 75-pixel right margin keeps the text clear of the 70-wide Send button at the
            // right edge (70 plus its 2-pixel margin, plus a small gap).
            TB.Margin = new Thickness(0, 0, 75, 2);
            TB.Height = 48;
            TB.TextWrapping = TextWrapping.Wrap;
            TB.MaxLines = 2;
            TB.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            TB.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;

            grid.Children.Add(TB);

            CB = new CheckBox();
            // A bottom margin of 34 puts the check box above the 28-high button, which sits 2
            // pixels up, so the two stack in the right column.
            CB.Margin = new Thickness(0, 0, 4, 34);
            CB.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            CB.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            CB.Content = "Req. ACK";
            grid.Children.Add(CB);

            BT = new Button();
            BT.Margin = new Thickness(0, 0, 2, 2);
            BT.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            BT.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            BT.Height = 28;
            BT.Width = 70;
            // As the default button, Send is triggered by Enter while typing, since the text box
            // does not accept returns.
            BT.IsDefault = true;
            BT.Content = "Send";
            BT.Click += BT_Click;
            grid.Children.Add(BT);

            // Messages go into a stack panel wrapped in a grid that is the scroll viewer's
            // content, so the list grows downward and scrolls as a whole.
            Grid main = new Grid();
            SV.Content = main;

            SP = new StackPanel();
            SP.Margin = new Thickness(0, 0, 0, 0);
            SP.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray);
            SP.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            SP.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            main.Children.Add(SP);
        }
        private void ChatTab_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }
        /// <summary>
        /// Sends the typed text to this tab's recipient, requesting acknowledgement when the box is
        /// checked, then resets both inputs for the next message.
        /// </summary>
        private void BT_Click(object sender, RoutedEventArgs e)
        {
            string MSG = TB.Text;
            // Empty input sends nothing and leaves the check box as it is.
            if (MSG.Length == 0)
                return;
            // IsChecked is read with .Value; the check box is two-state here, so it is never null.
            Client.SendChatMessage(new ChatRecipient() { TargetType = (ChatTarget)RecipientType, TargetID = RecipientID }, MSG, CB.IsChecked.Value);
            TB.Text = "";
            CB.IsChecked = false;
        }

        /// <summary>
        /// Treats an element as visible when it is shown and either its top-left or bottom-right
        /// corner, mapped into the container's coordinates, falls inside the container's own
        /// bounds.
        /// </summary>
        private bool IsUserVisible(FrameworkElement element, FrameworkElement container)
        {
            if (!element.IsVisible)
                return false;

            // Maps the element's local rectangle through its transform to the container, so scroll
            // offsets are accounted for.
            Rect bounds = element.TransformToAncestor(container).TransformBounds(new Rect(0.0, 0.0, element.ActualWidth, element.ActualHeight));
            Rect rect = new Rect(0.0, 0.0, container.ActualWidth, container.ActualHeight);
            return rect.Contains(bounds.TopLeft) || rect.Contains(bounds.BottomRight);
        }
        /// <summary>
        /// Renders one message at the bottom of the list and builds its context menu. Metadata
        /// commands may also change deployment or annotation state, or start downloads, as a side
        /// effect of being displayed.
        /// </summary>
        public void AddMessage(ChatMessage message)
        {
            // Scrolls to the new message only if the previous last message was still in view; a
            // user reading older history keeps their position. The first message always scrolls.
            bool AutoScroll = true;
            if (Messages.Count() > 0)
            {
                AutoScroll = IsUserVisible(Messages.Last().TB, SV);
            }

            TextBlock TB = new TextBlock();
            TB.Margin = new Thickness(2, 2, 2, 0);
            TB.Padding = new Thickness(2, 0, 2, 2);

            TB.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.AliceBlue);
            TB.TextWrapping = TextWrapping.Wrap;
            // The text starts as "(HH:mm) sender", with the time in bold and the sender in dark
            // green; each branch below appends the rest.
            TB.Inlines.Add("(");
            TB.Inlines.Add(new System.Windows.Documents.Run(message.Timestamp.ToString("HH:mm")) { FontWeight = FontWeights.Bold });
            TB.Inlines.Add(") ");
            TB.Inlines.Add(new System.Windows.Documents.Run(message.SenderName) { Foreground = System.Windows.Media.Brushes.DarkGreen});

            // Flags and payloads collected while parsing; after the switch they decide which
            // context menu items get built.
            bool IsChatMessage = false;
            bool HasLocation = false;
            string Location = null;
            bool HasURL = false;
            List<string> URLs = null;
            bool HasDepl = false;
            long DeplID = -1;
            string DeplTitle = null;
            bool HasAnno = false;
            long AnnoID = -1;
            string AnnoTitle = null;
            bool RemoveInstrument = false;
            object[] InstrumentRemoved = null;

            // Content whose first character is zero is a metadata command, with its code in the
            // second character and parameters after that.
            if (message.Content.Length > 0 && message.Content[0] == (byte)0)
            {
                // A lone zero character maps to -1, which matches no case; unknown codes also fall
                // through. Either way only the time and sender are shown.
                switch (message.Content.Length > 1 ? (int)message.Content[1] : -1)
                {
                    case (byte)ALPACASMetadata.NewDeploymentLayer:
                        {
                            // Payload is "ID|title". The split is limited to two parts, so a title
                            // may itself contain '|'; for example "42|Storm|A" gives ID 42 and
                            // title "Storm|A".
                            string[] ParamSet = message.Content.Substring(2).Split("|".ToCharArray(), 2);
                            if (!long.TryParse(ParamSet[0], out DeplID))
                            {
                                DeplID = -1;
                                break;
                            }
                            // A missing or empty title leaves DeplTitle null, which is handled
                            // just below.
                            if (ParamSet.Length > 1 && ParamSet[1].Length > 0)
                                DeplTitle = ParamSet[1];
                            // An untitled layer is named "unnamed" so that the retrieval call and
                            // the download menu item, which requires a non-null title, still have
                            // a title.
                            if (DeplTitle == null)
                            {
                                TB.Inlines.Add(" sent an unnamed fleet deployment layer. Right-click to download.");
                                DeplTitle = "unnamed";
                            }
                            else
                            {
                                TB.Inlines.Add(" sent a fleet deployment layer titled '" + DeplTitle + "'. Right-click to download.");
                            }
                            HasDepl = true;
                            // Auto-download is controlled by an app setting; when it is zero or
                            // less, the layer is fetched only through the menu item.
                            if (App.ALPACAS_DownloadDeployment > 0)
                                Client.RetrieveDeployment(DeplID, DeplTitle);
                            break;
                        }
                    case (byte)ALPACASMetadata.NewAnnotation:
                        {
                            // Same "ID|title" layout as deployment layers; an unparsable ID leaves
                            // HasAnno false, so no annotation menu items are added.
                            string[] Params = message.Content.Substring(2).Split("|".ToCharArray(), 2);
                            if (!long.TryParse(Params[0], out AnnoID))
                            {
                                AnnoID = -1;
                                break;
                            }
                            if (Params.Length > 1 && Params[1].Length > 0)
                                AnnoTitle = Params[1];
                            if (AnnoTitle == null)
                            {
                                TB.Inlines.Add(" sent an unnamed annotation. Right-click to download.");
                            }
                            else
                            {
                                TB.Inlines.Add(" sent an annotation titled '" + AnnoTitle + "'. Right-click to download.");
                            }
                            HasAnno = true;
                            // Fetched at once only when the app setting is positive; otherwise the
                            // user downloads it from the context menu.
                            if (App.ALPACAS_DownloadAnnotation > 0)
                                Client.RetrieveAnnotation(AnnoID);
                            // The tint marks annotation messages apart from the default AliceBlue
                            // entries.
                            TB.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.OldLace);
                            break;
                        }
                    case (byte)ALPACASMetadata.RetractAnnotation:
                        {
                            // A retraction uses the same "ID|title" payload but adds no menu
                            // items; it only records the ID and removes the local copy.
                            string[] Params = message.Content.Substring(2).Split("|".ToCharArray(), 2);
                            if (!long.TryParse(Params[0], out AnnoID))
                            {
                                AnnoID = -1;
                                break;
                            }
                            if (Params.Length > 1 && Params[1].Length > 0)
                                AnnoTitle = Params[1];
                            if (AnnoTitle == null)
                            {
                                TB.Inlines.Add(" retracted an unnamed annotation.");
                            }
                            else
                            {
                                TB.Inlines.Add(" retracted the annotation titled '" + AnnoTitle + "'.");
                            }
                            // The ID is recorded once even if the same retraction arrives more
                            // than once.
                            if (!Operations.Annotation.RetractedIDs.Contains(AnnoID))
                            {
                                Operations.Annotation.RetractedIDs.Add(AnnoID);
                            }
                            // Removes the annotation locally if it is loaded; IDs not held locally
                            // are only recorded above.
                            ClearAnnotation(AnnoID);
                            break;
                        }
                    // The four deploy commands share one parser; the code itself is passed on to
                    // AddOrUpdateItem to say what kind of element is placed.
                    case (byte)ALPACASMetadata.DeploySite:
                    case (byte)ALPACASMetadata.DeployPod:
                    case (byte)ALPACASMetadata.DeployMesonet:
                    case (byte)ALPACASMetadata.DeployNonmesonet:
                        {
                            // Payload is "lat|lon|label", split into at most three parts so the
                            // label may contain '|'.
                            string[] ParamSet = message.Content.Substring(2).Split("|".ToCharArray(), 3);
                            double Latitude;
                            double Longitude;
                            // Coordinates are parsed with the invariant culture, so '.' is the
                            // decimal mark whatever the user's locale. A short or unparsable
                            // payload stops here with only the time and sender shown.
                            if (ParamSet.Length < 3
                                || !double.TryParse(ParamSet[0], System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out Latitude)
                                || !double.TryParse(ParamSet[1], System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out Longitude))
                            {
                                break;
                            }
                            string Label = ParamSet[2];
                            HasLocation = true;
                            // Six fixed decimals; for example 35.2 and -97.4 become "35.200000,
                            // -97.400000". This string is also what "Copy Location" copies.
                            Location = Latitude.ToString("0.000000") + ", " + Longitude.ToString("0.000000");
                            TB.Inlines.Add(" set the deployment site of " + Label + " to (" + Location + ").");
                            // When the ignore setting is positive, the message is shown but the
                            // layout is not changed and no removal menu item is offered.
                            if (App.ALPACAS_IgnoreElementDeploy <= 0)
                            {
                                // Deselection runs synchronously on the deployment window's
                                // dispatcher before the layout changes.
                                Program.winMain.winDeployment.Dispatcher.Invoke(Program.winMain.winDeployment.UnselectElements);
                                Operations.Deployment.AddOrUpdateItem((byte)message.Content[1], Label, Latitude, Longitude, App.ALPACAS_ForceAddNoUpdate > 0);
                                // Maps each deploy code to its matching removal code, so the menu
                                // item can undo the placement; a site maps to a radar removal.
                                int RemoveActionID = -1;
                                switch ((int)message.Content[1])
                                {
                                    case (byte)ALPACASMetadata.DeployPod:
                                        RemoveActionID = (int)ALPACASMetadata.RemovePod;
                                        break;
                                    case (byte)ALPACASMetadata.DeployMesonet:
                                        RemoveActionID = (int)ALPACASMetadata.RemoveMesonet;
                                        break;
                                    case (byte)ALPACASMetadata.DeployNonmesonet:
                                        RemoveActionID = (int)ALPACASMetadata.RemoveNonmesonet;
                                        break;
                                    case (byte)ALPACASMetadata.DeploySite:
                                        RemoveActionID = (int)ALPACASMetadata.RemoveRadar;
                                        break;
                                }
                                // The payload is ordered [action code, label, recipient ID];
                                // RemoveElement_Click unpacks it in that order and with those
                                // types.
                                RemoveInstrument = true;
                                InstrumentRemoved = new object[] { RemoveActionID, Label, RecipientID };
                                TB.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Lavender);
                            }
                            break;
                        }
                    // Removal commands carry just the label after the two-character header; each
                    // is shown always but applied only when its ignore setting is zero or less.
                    case (byte)ALPACASMetadata.RemovePod:
                        {
                            string Label = message.Content.Substring(2);
                            TB.Inlines.Add(" removed " + Label + ".");
                            if (App.ALPACAS_IgnorePodRemove <= 0)
                            {
                                Program.winMain.winDeployment.Dispatcher.Invoke(Program.winMain.winDeployment.UnselectElements);
                                Operations.Deployment.RemovePod(Label);
                            }
                            break;
                        }
                    case (byte)ALPACASMetadata.RemoveRadar:
                        {
                            string Label = message.Content.Substring(2);
                            TB.Inlines.Add(" removed " + Label + ".");
                            if (App.ALPACAS_IgnoreRadarRemove <= 0)
                            {
                                Program.winMain.winDeployment.Dispatcher.Invoke(Program.winMain.winDeployment.UnselectElements);
                                Operations.Deployment.RemoveRadar(Label);
                            }
                            break;
                        }
                    case (byte)ALPACASMetadata.RemoveMesonet:
                        {
                            string Label = message.Content.Substring(2);
                            TB.Inlines.Add(" removed " + Label + ".");
                            if (App.ALPACAS_IgnoreMesonetRemove <= 0)
                            {
                                Program.winMain.winDeployment.Dispatcher.Invoke(Program.winMain.winDeployment.UnselectElements);
                                Operations.Deployment.RemoveMesonet(Label);
                            }
                            break;
                        }
                    case (byte)ALPACASMetadata.RemoveNonmesonet:
                        {
                            string Label = message.Content.Substring(2);
                            TB.Inlines.Add(" removed " + Label + ".");
                            if (App.ALPACAS_IgnoreNonmesonetRemove <= 0)
                            {
                                Program.winMain.winDeployment.Dispatcher.Invoke(Program.winMain.winDeployment.UnselectElements);
                                Operations.Deployment.RemoveNonmesonet(Label);
                            }
                            break;
                        }
                    // Clearing the layout has no ignore setting and is applied on every receipt.
                    case (byte)ALPACASMetadata.ClearAll:
                        {
                            TB.Inlines.Add(" cleared the deployment layout.");
                            Program.winMain.winDeployment.Dispatcher.Invoke(Program.winMain.winDeployment.UnselectElements);
                            Operations.Deployment.RemoveAll();
                            break;
                        }
                }
            }
            else
            {
                // Only plain chat text gets the "Copy Message Text" item.
                IsChatMessage = true;
                TB.Inlines.Add(": ");
                TB.Inlines.Add(message.Content);
                // HasURL is set when either scheme appears anywhere; the exact URLs are then
                // extracted below.
                HasURL |= message.Content.IndexOf("http://") > -1;
                HasURL |= message.Content.IndexOf("https://") > -1;
                if (HasURL)
                {
                    int CurStart = 0;
                    int CurEnd = -1;

                    // Scans from left to right, taking whichever scheme occurs first. Each URL
                    // runs up to the next space or to the end of the text, so trailing punctuation
                    // stays part of it.
                    int HTTP = message.Content.IndexOf("http://", CurStart);
                    int HTTPS = message.Content.IndexOf("https://", CurStart);

                    URLs = new List<string>();
                    string CurURL = null;

                    while (CurStart < message.Content.Length && (HTTP > -1 || HTTPS > -1))
                    {
                        if (HTTP > -1 && ((HTTP < HTTPS || HTTPS == -1)))
                        {
                            CurEnd = message.Content.IndexOf(' ', HTTP);
                            if (CurEnd == -1)
                            {
                                CurURL = message.Content.Substring(HTTP);
                                CurStart = message.Content.Length;
                            }
                            else
                            {
                                CurURL = message.Content.Substring(HTTP, CurEnd - HTTP);
                                // The next search starts at the space that ended this URL, past
                                // the part already taken.
                                CurStart = CurEnd;
                            }
                            URLs.Add(CurURL);
                        }
                        else if (HTTPS > -1 && ((HTTPS < HTTP || HTTP == -1)))
                        {
                            CurEnd = message.Content.IndexOf(' ', HTTPS);
                            if (CurEnd == -1)
                            {
                                CurURL = message.Content.Substring(HTTPS);
                                CurStart = message.Content.Length;
                            }
                            else
                            {
                                CurURL = message.Content.Substring(HTTPS, CurEnd - HTTPS);
                                CurStart = CurEnd;
                            }
                            URLs.Add(CurURL);
                        }
                        // Both positions are refreshed each pass; the loop ends when neither
                        // scheme appears again or the scan reached the end.
                        HTTP = message.Content.IndexOf("http://", CurStart);
                        HTTPS = message.Content.IndexOf("https://", CurStart);
                    }
                }
            }
            // Links the message ID to its text block, so UpdateMessage can later place
            // acknowledgement rows directly under it.
            UIChatMessage entry = new UIChatMessage();
            entry.MessageID = message.ID;
            entry.Message = message;
            entry.TB = TB;
            // Every menu item stores what it acts on in Tag, and the shared click handlers read it
            // back with a cast.
            TB.ContextMenu = new System.Windows.Controls.ContextMenu();

            if (IsChatMessage)
            {
                System.Windows.Controls.MenuItem miTBCopy = new System.Windows.Controls.MenuItem();
                miTBCopy.Header = "Copy Message Text";
                miTBCopy.Tag = message.Content;
                miTBCopy.Click += Copy_Click;
                TB.ContextMenu.Items.Add(miTBCopy);
            }

            string MessageWithMetadata = "";
            // String inlines are stored as Runs, so joining every inline's Text rebuilds the shown
            // line, for example "(14:05) <name>: hi".
            TB.Inlines.ToList().ForEach((x) => MessageWithMetadata += (x as System.Windows.Documents.Run).Text);
            System.Windows.Controls.MenuItem miTMCopy = new System.Windows.Controls.MenuItem();
            miTMCopy.Header = "Copy Message Text and Metadata";
            miTMCopy.Tag = MessageWithMetadata;
            miTMCopy.Click += Copy_Click;
            TB.ContextMenu.Items.Add(miTMCopy);

            // One URL gets a plain "Copy URL" item; several get one item each, with the URL in the
            // header to tell them apart.
            if (HasURL && URLs != null)
            {
                System.Windows.Controls.MenuItem miCopyURL;
                if (URLs.Count == 1)
                {
                    miCopyURL = new System.Windows.Controls.MenuItem();
                    miCopyURL.Header = "Copy URL";
                    miCopyURL.Tag = URLs[0];
                    miCopyURL.Click += Copy_Click;
                    TB.ContextMenu.Items.Add(miCopyURL);
                }
                else
                {
                    foreach (string URL in URLs)
                    {
                        miCopyURL = new System.Windows.Controls.MenuItem();
                        miCopyURL.Header = "Copy URL: " + URL;
                        miCopyURL.Tag = URL;
                        miCopyURL.Click += Copy_Click;
                        TB.ContextMenu.Items.Add(miCopyURL);
                    }
                }
            }
            if (HasLocation && Location != null)
            {
                System.Windows.Controls.MenuItem miCopyLoc = new System.Windows.Controls.MenuItem();
                miCopyLoc.Header = "Copy Location";
                miCopyLoc.Tag = Location;
                miCopyLoc.Click += Copy_Click;
                TB.ContextMenu.Items.Add(miCopyLoc);
            }

            // Offered only when a deploy command was applied, letting the user share the matching
            // removal.
            if (RemoveInstrument && InstrumentRemoved != null)
            {
                System.Windows.Controls.MenuItem miRemoveInstrument = new System.Windows.Controls.MenuItem();
                miRemoveInstrument.Header = "Remove " + (InstrumentRemoved[1] as string);
                miRemoveInstrument.Tag = InstrumentRemoved;
                miRemoveInstrument.Click += RemoveElement_Click;
                TB.ContextMenu.Items.Add(miRemoveInstrument);
            }

            if (HasAnno && AnnoID != -1)
            {
                System.Windows.Controls.MenuItem miTakeAnno = new System.Windows.Controls.MenuItem();
                miTakeAnno.Header = "Download Annotation";
                miTakeAnno.Tag = AnnoID;
                miTakeAnno.Click += TakeAnno_Click;
                TB.ContextMenu.Items.Add(miTakeAnno);
                // Only the sender of an annotation is offered "Clear for everyone", which retracts
                // it for other users too; everyone else can only clear their own copy.
                if (message.SenderID == Client.UserID)
                {
                    miTakeAnno = new System.Windows.Controls.MenuItem();
                    miTakeAnno.Header = "Clear for just me";
                    miTakeAnno.Tag = AnnoID;
                    miTakeAnno.Click += ClearAnno_Click;
                    TB.ContextMenu.Items.Add(miTakeAnno);
                    miTakeAnno = new System.Windows.Controls.MenuItem();
                    miTakeAnno.Header = "Clear for everyone";
                    miTakeAnno.Tag = AnnoID;
                    miTakeAnno.Click += RetractAnno_Click;
                    TB.ContextMenu.Items.Add(miTakeAnno);
                }
                else
                {
                    miTakeAnno = new System.Windows.Controls.MenuItem();
                    miTakeAnno.Header = "Clear";
                    miTakeAnno.Tag = AnnoID;
                    miTakeAnno.Click += ClearAnno_Click;
                    TB.ContextMenu.Items.Add(miTakeAnno);
                }
            }

            // Packs ID and title into an object array that TakeDepl_Click unpacks.
            if (HasDepl && DeplID != -1 && DeplTitle != null)
            {
                System.Windows.Controls.MenuItem miTakeDepl = new System.Windows.Controls.MenuItem();
                miTakeDepl.Header = "Download Deployment Layout";
                miTakeDepl.Tag = new object[] { DeplID, DeplTitle };
                miTakeDepl.Click += TakeDepl_Click;
                TB.ContextMenu.Items.Add(miTakeDepl);
            }

            // The text block goes into the panel and the entry into Messages together, keeping the
            // two lists aligned.
            SP.Children.Add(TB);
            Messages.Add(entry);
            if (AutoScroll)
            {
                SV.ScrollToBottom();
            }
        }
        /// <summary>
        /// Does not change the local layout; it only sends a removal for the stored label to the
        /// recipient the deploy came from, chosen by the stored action code.
        /// </summary>
        private void RemoveElement_Click(object sender, RoutedEventArgs e)
        {
            object[] RemoveAction = (sender as System.Windows.Controls.MenuItem).Tag as object[];
            int ActionCode = (int)RemoveAction[0];
            string Label = (string)RemoveAction[1];
            long ChatRecipientID = (long)RemoveAction[2];
            switch (ActionCode)
            {
                case (int)ALPACASMetadata.RemovePod:
                    Client.ShareInstrumentRetrieval(ChatRecipientID, Label);
                    break;
                case (int)ALPACASMetadata.RemoveRadar:
                    Client.ShareRadarRemoval(ChatRecipientID, Label);
                    break;
                case (int)ALPACASMetadata.RemoveMesonet:
                    Client.ShareMesonetRemoval(ChatRecipientID, Label);
                    break;
                case (int)ALPACASMetadata.RemoveNonmesonet:
                    Client.ShareNonmesonetRemoval(ChatRecipientID, Label);
                    break;
            }
        }
        /// <summary>
        /// Clears the annotation locally first, then asks the client to retract it for everyone.
        /// </summary>
        private void RetractAnno_Click(object sender, RoutedEventArgs e)
        {
            long AnnotationID = (long)(sender as System.Windows.Controls.MenuItem).Tag;
            ClearAnnotation(AnnotationID);

            Client.RetractAnnotation(AnnotationID);
        }
        /// <summary>
        /// Local-only clear: the annotation is removed from this client and nothing is sent.
        /// </summary>
        private void ClearAnno_Click(object sender, RoutedEventArgs e)
        {
            long AnnotationID = (long)(sender as System.Windows.Controls.MenuItem).Tag;
            ClearAnnotation(AnnotationID);
        }
        /// <summary>
        /// Removes the annotation with this ID from the loaded list and disposes it, then redraws
        /// and refreshes the annotation history. When no annotations are loaded, nothing at all
        /// happens.
        /// </summary>
        private void ClearAnnotation(long AnnotationID)
        {
            // The ID list is built in the same order as All, so an index found here points at the
            // same annotation in All.
            List<long> knownIDs = Operations.Annotation.All.Select(x => x.ID).ToList();
            if (knownIDs.Count > 0)
            {
                // An ID that is not found skips removal, but the redraw and history refresh below
                // still run.
                int AnnoIDIndex = knownIDs.IndexOf(AnnotationID);
                if (AnnoIDIndex != -1)
                {
                    Operations.Annotation RemoveAnno = Operations.Annotation.All[AnnoIDIndex];
                    Operations.Annotation.All.RemoveAt(AnnoIDIndex);
                    RemoveAnno.Dispose();
                }
                Rendering.Renderer.RerenderAll();
                Program.winMain.InvokeUpdateAnnotationHistory();
            }
        }
        /// <summary>
        /// Copies the menu item's string Tag, which was set to the message text, the full line, a
        /// URL or the location, through the Windows Forms clipboard.
        /// </summary>
        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.Clipboard.SetText((sender as System.Windows.Controls.MenuItem).Tag as string);
        }
        /// <summary>
        /// Logs the request, then fetches the annotation whose ID is stored in the item's Tag.
        /// </summary>
        private void TakeAnno_Click(object sender, RoutedEventArgs e)
        {
            Program.Print(System.Drawing.Color.PowderBlue, "ALPACAS", "get annotation: " + (sender as System.Windows.Controls.MenuItem).Tag.ToString());
            Client.RetrieveAnnotation((long)(sender as System.Windows.Controls.MenuItem).Tag);
        }
        /// <summary>
        /// Unpacks the [ID, title] array built in AddMessage and asks the client to fetch that
        /// deployment layer.
        /// </summary>
        private void TakeDepl_Click(object sender, RoutedEventArgs e)
        {
            object[] depl = (sender as System.Windows.Controls.MenuItem).Tag as object[];
            Program.Print(System.Drawing.Color.PowderBlue, "ALPACAS", "get deployment: " + (sender as System.Windows.Controls.MenuItem).Tag.ToString());
            Client.RetrieveDeployment((long)depl[0], (string)depl[1]);
        }
        /// <summary>
        /// Refreshes acknowledgement display for a message already added with AddMessage. The entry
        /// is matched by message ID, and calling it again only adds what has changed.
        /// </summary>
        public void UpdateMessage(ChatMessage message)
        {
            IEnumerable<UIChatMessage> Possible = Messages.Where((x) => x.MessageID == message.ID);
            // A message ID with no displayed entry is treated as an error and throws.
            if (Possible.Count() == 0)
            {
                throw new Exception();
            }
            UIChatMessage entry = Possible.First();
            // Dots are shown only to the sender, and only when acknowledgement was requested and
            // at least one recipient is listed.
            if (message.SenderID == Client.UserID && message.ACKRequired && message.ACKRequests.Count > 0)
            {
                // The dots row is built once and inserted directly below the message's text block.
                if (entry.SPDots == null)
                {
                    entry.Ellipses = new List<System.Windows.Shapes.Ellipse>();
                    entry.SPDots = new StackPanel();
                    entry.SPDots.Orientation = System.Windows.Controls.Orientation.Horizontal;
                    entry.SPDots.Background = System.Windows.Media.Brushes.AliceBlue;
                    entry.SPDots.Margin = new Thickness(2, -1, 2, 0);
                    SP.Children.Insert(SP.Children.IndexOf(entry.TB) + 1, entry.SPDots);
                }

                // Adds dots only for requests beyond those already drawn; for example, after 2
                // dots, an update listing 3 requests adds just the third. Each tooltip shows that
                // recipient's name.
                for (int j = entry.SPDots.Children.Count; j < message.ACKRequests.Count; j++)
                {
                    System.Windows.Shapes.Ellipse el = new System.Windows.Shapes.Ellipse();
                    el.Width = 10;
                    el.Height = 10;
                    el.Fill = System.Windows.Media.Brushes.Gray;
                    el.Margin = new Thickness(2, 2, 0, 2);
                    el.ToolTip = message.ACKRequests[j].RecipientName;
                    entry.SPDots.Children.Add(el);
                    entry.Ellipses.Add(el);
                }
                // Dots are matched to requests by index, so this holds only while ACKRequests
                // keeps its order. A dot turns green once acknowledged and is never set back to
                // gray.
                for (int j = 0; j < entry.Ellipses.Count; j++)
                {
                    if (message.ACKRequests[j].ACKed)
                    {
                        entry.Ellipses[j].Fill = System.Windows.Media.Brushes.LimeGreen;
                    }
                }
            }

            // The ACK prompt is for recipients: it depends on a request addressed to the current
            // user.
            var ACKRequests_ToMe = message.ACKRequests.Where((x) => x.RecipientID == Client.UserID);
            if (ACKRequests_ToMe.Count() > 0 && message.ACKRequired)
            {
                // Copies this user's acknowledged state onto the message, so an ACK already made
                // elsewhere hides the prompt.
                if (ACKRequests_ToMe.First().ACKed)
                {
                    message.ACKed = true;
                }
                // The prompt is built at most once; SPBtn stays set even after the row is removed,
                // so it is not built again.
                if (entry.SPBtn == null && (message.ACKed == false))
                {
                    entry.SPBtn = new StackPanel();
                    entry.SPBtn.Orientation = System.Windows.Controls.Orientation.Horizontal;
                    entry.SPBtn.Background = System.Windows.Media.Brushes.AliceBlue;
                    entry.SPBtn.Margin = new Thickness(2, -1, 2, 0);

                    System.Windows.Controls.Label lbl = new System.Windows.Controls.Label();
                    lbl.Content = "This message requires acknowledgement:";
                    lbl.FontWeight = System.Windows.FontWeights.Bold;
                    lbl.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 20, 20));
                    System.Windows.Controls.Button btnACK = new System.Windows.Controls.Button();
                    btnACK.Width = 30;
                    btnACK.Height = 20;
                    btnACK.Content = "ACK";
                    btnACK.Click += entry.ACK_Click;
                    entry.SPBtn.Children.Add(lbl);
                    entry.SPBtn.Children.Add(btnACK);

                    // Placed below the dots row if there is one, otherwise directly below the text
                    // block.
                    int SPIndex = SP.Children.IndexOf(entry.TB) + 1;
                    if (entry.SPDots != null)
                    {
                        SPIndex = SP.Children.IndexOf(entry.SPDots) + 1;
                    }
                    SP.Children.Insert(SPIndex, entry.SPBtn);
                }
                // Once acknowledged, the prompt row is taken out of the panel.
                if (entry.SPBtn != null && message.ACKed)
                {
                    SP.Children.Remove(entry.SPBtn);
                }
            }
        }
    }
    /// <summary>
    /// Per-message UI state: the rendered text block plus the optional dots row and ACK prompt that
    /// UpdateMessage adds beneath it.
    /// </summary>
    public class UIChatMessage
    {
        public long MessageID;
        public ChatMessage Message;
        public TextBlock TB;
        public StackPanel SPDots;
        public List<System.Windows.Shapes.Ellipse> Ellipses;
        public StackPanel SPBtn;
        /// <summary>
        /// Sends an ACK for the first request addressed to the current user.
        /// </summary>
        public void ACK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If no such request exists, First throws, and that case is handled by the catch
                // below.
                Client.SendACK((from x in Message.ACKRequests where x.RecipientID == Client.UserID select x).First().ID);
            }
            catch (Exception ex)
            {
                // A failure is printed to the log instead of propagating out of the click handler.
                Program.Print(System.Drawing.Color.MediumVioletRed, "Chat", "ACK failed to send: " + ex.Message);
            }
        }
    }
}
