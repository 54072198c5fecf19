/*
 * Builds and runs a tenant's network sharing settings panel. The constructor lays out three
 * fixed-position section panels in a top-down flow. Each time the control becomes visible,
 * ReloadAsync fetches the network list and ApplyResult fills in the key, the three global toggles
 * and the connection rows. User actions (saving toggles, requesting a link, accept/reject/revoke)
 * call INetworkService with one shared lifetime token and marshal the outcome back to the UI
 * thread through BeginInvoke when needed. _suppressToggleEvents keeps programmatic checkbox
 * changes from triggering saves, and _saveGate runs toggle saves one at a time; Dispose cancels
 * the token so in-flight calls end as OperationCanceledException, which the async handlers catch
 * and ignore.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Views.Settings
{
    /// <summary>
    /// WinForms Network settings tab for a tenant. Shows the tenant's network key,
    /// global sharing toggles, a peer link request input, and a connections list
    /// with accept/reject/revoke actions. All cloud calls are best-effort — any
    /// failure surfaces as a status line and leaves the UI in a retryable
    /// state. No MessageBox usage here.
    /// </summary>
    public sealed class TenantNetworkSettingsView : UserControl
    {
        /// <summary>
        /// Horizontal inset applied on both the left and the right of each connection cell, so a
        /// 160-pixel Status column leaves 140 pixels for its text.
        /// </summary>
        private const int CellHPaddingPx = 10;

        private readonly IThemeProvider _theme;
        private readonly INetworkService _network;
        private readonly ILogger<TenantNetworkSettingsView> _logger;

        private readonly Label _displayNameValue;
        private readonly TextBox _networkKeyBox;
        private readonly Button _copyKeyButton;
        private readonly CheckBox _optInCheck;
        private readonly CheckBox _shareBanGlobalCheck;
        private readonly CheckBox _shareWatchGlobalCheck;

        private readonly TextBox _peerKeyBox;
        private readonly CheckBox _shareBanCheck;
        private readonly CheckBox _shareWatchCheck;
        private readonly Button _requestLinkButton;
        private readonly Label _requestStatusLabel;

        private readonly RowListView _connectionsList;
        /// <summary>
        /// Owned by this view: it is the connection list's font and the font used to draw row text,
        /// and it is disposed in Dispose.
        /// </summary>
        private readonly System.Drawing.Font _rowFont;
        private readonly Button _acceptButton;
        private readonly Button _rejectButton;
        private readonly Button _revokeButton;
        private readonly Button _refreshButton;

        private readonly Label _statusLabel;

        /// <summary>
        /// Single-slot gate so only one SaveNetworkOptInAsync call runs at a time; quick successive
        /// toggle clicks queue up instead of overlapping.
        /// </summary>
        private readonly SemaphoreSlim _saveGate = new(1, 1);
        /// <summary>
        /// Token passed to every network call; it is cancelled in Dispose so pending requests and
        /// gate waits end with OperationCanceledException.
        /// </summary>
        private readonly CancellationTokenSource _lifetimeCts = new();

        private NetworkListResult? _lastResult;
        /// <summary>
        /// True while code sets the global checkboxes itself, so OnGlobalTogglesChanged does not
        /// treat those changes as user edits and send a save.
        /// </summary>
        private bool _suppressToggleEvents;
        /// <summary>
        /// Guards Dispose so the unsubscribe, cancel and dispose steps run once even if Dispose is
        /// called again.
        /// </summary>
        private bool _lifetimeDisposed;
        /// <summary>
        /// Test hook for selecting a connection. When null,
        /// SelectedPeer falls back to the underlying list's selected tag.
        /// </summary>
        private int? _testingSelectedIndex;

        public TenantNetworkSettingsView(
            IThemeProvider theme,
            INetworkService network,
            ILogger<TenantNetworkSettingsView> logger)
        {
            // All three dependencies are required because the constructor reads theme colors and
            // fonts immediately while building the controls.
            ArgumentNullException.ThrowIfNull(theme);
            ArgumentNullException.ThrowIfNull(network);
            ArgumentNullException.ThrowIfNull(logger);

            _theme = theme;
            _network = network;
            _logger = logger;

            BackColor = theme.Colors.Background;
            AutoScroll = true;
            Padding = new Padding(0);

            _rowFont = new System.Drawing.Font(theme.FontFamily, theme.FontSizeSmall);

            // Outer top-down flow holds the three section panels and the footer in order;
            // WrapContents is off so they stay in one column, and AutoScroll scrolls them when the
            // control is short.
            var contentStack = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                AutoScroll = true,
                WrapContents = false,
                BackColor = theme.Colors.Background,
                Padding = new Padding(0)
            };

            // My Identity panel.
            var identityPanel = CreateSectionPanel("My Network Identity", 230);
            var keyCaption = new Label
            {
                Text = "Your Network Key:",
                Font = new System.Drawing.Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
                ForeColor = theme.Colors.TextPrimary,
                AutoSize = true,
                Location = new Point(12, 34)
            };

            // Read-only so the key can be selected and copied but not edited; the initial
            // "Loading…" text is one of the placeholders OnCopyKeyClicked refuses to copy.
            _networkKeyBox = new TextBox
            {
                ReadOnly = true,
                Font = new System.Drawing.Font(theme.FontFamily, theme.FontSizeLarge, FontStyle.Bold),
                BackColor = theme.Colors.Surface,
                ForeColor = theme.Colors.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign = HorizontalAlignment.Center,
                Location = new Point(12, 58),
                Size = new Size(340, 32),
                Text = "Loading…"
            };

            _copyKeyButton = new Button
            {
                Text = "Copy",
                Font = new System.Drawing.Font(theme.FontFamily, theme.FontSizeSmall, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = theme.Colors.AccentPrimary,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(80, 32),
                Location = new Point(360, 58),
                Cursor = Cursors.Hand
            };
            _copyKeyButton.FlatAppearance.BorderSize = 0;
            _copyKeyButton.Click += OnCopyKeyClicked;

            _displayNameValue = new Label
            {
                Text = "",
                Font = new System.Drawing.Font(theme.FontFamily, theme.FontSizeSmall),
                ForeColor = theme.Colors.TextSecondary,
                AutoSize = true,
                Location = new Point(12, 98)
            };

            _optInCheck = new CheckBox
            {
                Text = "Opt into network sharing",
                Font = new System.Drawing.Font(theme.FontFamily, theme.FontSizeNormal),
                ForeColor = theme.Colors.TextPrimary,
                BackColor = theme.Colors.Surface,
                AutoSize = true,
                Location = new Point(12, 128)
            };
            _shareBanGlobalCheck = new CheckBox
            {
                Text = "Share ban list with all opt-in venues",
                Font = new System.Drawing.Font(theme.FontFamily, theme.FontSizeNormal),
                ForeColor = theme.Colors.TextPrimary,
                BackColor = theme.Colors.Surface,
                AutoSize = true,
                Location = new Point(12, 156)
            };
            _shareWatchGlobalCheck = new CheckBox
            {
                Text = "Share watch list with all opt-in venues",
                Font = new System.Drawing.Font(theme.FontFamily, theme.FontSizeNormal),
                ForeColor = theme.Colors.TextPrimary,
                BackColor = theme.Colors.Surface,
                AutoSize = true,
                Location = new Point(12, 184)
            };

            // All three global checkboxes share one handler, and any change sends the current
            // state of all three together.
            _optInCheck.CheckedChanged += OnGlobalTogglesChanged;
            _shareBanGlobalCheck.CheckedChanged += OnGlobalTogglesChanged;
            _shareWatchGlobalCheck.CheckedChanged += OnGlobalTogglesChanged;

            identityPanel.Controls.AddRange(new Control[]
            {
                keyCaption, _networkKeyBox, _copyKeyButton, _displayNameValue,
                _optInCheck, _shareBanGlobalCheck, _shareWatchGlobalCheck
            });

            // Peer link request panel.
            var peerPanel = CreateSectionPanel("Connect to another venue", 180);
            var peerCaption = new Label
            {
                Text = "Network key from the other venue:",
                Font = new System.Drawing.Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
                ForeColor = theme.Colors.TextPrimary,
                AutoSize = true,
                Location = new Point(12, 34)
            };
            // Input is forced to upper case as typed and capped at 32 characters;
            // OnRequestLinkClicked also trims and upper-cases the text before sending.
            _peerKeyBox = new TextBox
            {
                Font = new System.Drawing.Font(theme.FontFamily, theme.FontSizeLarge),
                BackColor = theme.Colors.Surface,
                ForeColor = theme.Colors.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle,
                CharacterCasing = CharacterCasing.Upper,
                Location = new Point(12, 58),
                Size = new Size(300, 30),
                MaxLength = 32
            };

            // Per-link sharing choices start checked; they are sent with the link request and are
            // separate from the global toggles in the identity section.
            _shareBanCheck = new CheckBox
            {
                Text = "Share ban list with this venue",
                Font = new System.Drawing.Font(theme.FontFamily, theme.FontSizeSmall),
                ForeColor = theme.Colors.TextPrimary,
                BackColor = theme.Colors.Surface,
                AutoSize = true,
                Checked = true,
                Location = new Point(12, 94)
            };
            _shareWatchCheck = new CheckBox
            {
                Text = "Share watch list with this venue",
                Font = new System.Drawing.Font(theme.FontFamily, theme.FontSizeSmall),
                ForeColor = theme.Colors.TextPrimary,
                BackColor = theme.Colors.Surface,
                AutoSize = true,
                Checked = true,
                Location = new Point(12, 118)
            };

            _requestLinkButton = new Button
            {
                Text = "Send connection request",
                Font = new System.Drawing.Font(theme.FontFamily, theme.FontSizeNormal, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = theme.Colors.AccentPrimary,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(220, 36),
                Location = new Point(324, 58),
                Cursor = Cursors.Hand
            };
            _requestLinkButton.FlatAppearance.BorderSize = 0;
            _requestLinkButton.Click += OnRequestLinkClicked;

            // Link request results are shown here rather than in the footer status line, so they
            // appear next to the key input.
            _requestStatusLabel = new Label
            {
                Text = "",
                Font = new System.Drawing.Font(theme.FontFamily, theme.FontSizeSmall),
                ForeColor = theme.Colors.TextSecondary,
                AutoSize = false,
                Location = new Point(12, 146),
                Size = new Size(540, 24)
            };

            peerPanel.Controls.AddRange(new Control[]
            {
                peerCaption, _peerKeyBox, _shareBanCheck, _shareWatchCheck,
                _requestLinkButton, _requestStatusLabel
            });

            // Connections panel.
            var connectionsPanel = CreateSectionPanel("Current connections", 320);

            // Rows carry NetworkPeer objects as tags; PaintConnectionRow draws the three columns,
            // whose widths (220 + 160 + 140 = 520) fit inside the 540-pixel list.
            _connectionsList = new RowListView
            {
                Theme = theme,
                Logger = logger,
                RowHeight = 32,
                HeaderHeight = 32,
                Font = _rowFont,
                Location = new Point(12, 34),
                Size = new Size(540, 210),
                Columns = new[]
                {
                    new RowListColumn { Text = "Venue",   Width = 220 },
                    new RowListColumn { Text = "Status",  Width = 160 },
                    new RowListColumn { Text = "Sharing", Width = 140 },
                }
            };
            _connectionsList.PaintRowContent += PaintConnectionRow;
            // A selection change re-evaluates which of Accept, Reject and Revoke apply to the
            // chosen peer.
            _connectionsList.SelectionChanged += _ => UpdateActionButtons();

            // Action buttons start disabled (see CreateActionButton) and are enabled only by
            // ApplyActionsForPeer once a matching connection is selected.
            _acceptButton = CreateActionButton("Accept", theme.Colors.HealthGreen, new Point(12, 252));
            _acceptButton.Click += OnAcceptClicked;

            _rejectButton = CreateActionButton("Reject", theme.Colors.HealthRed, new Point(122, 252));
            _rejectButton.Click += OnRejectClicked;

            _revokeButton = CreateActionButton("Revoke", theme.Colors.HealthAmber, new Point(232, 252));
            _revokeButton.Click += OnRevokeClicked;

            _refreshButton = new Button
            {
                Text = "Refresh",
                Font = new System.Drawing.Font(theme.FontFamily, theme.FontSizeSmall),
                ForeColor = theme.Colors.TextPrimary,
                BackColor = theme.Colors.Surface,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(100, 32),
                Location = new Point(452, 252),
                Cursor = Cursors.Hand
            };
            _refreshButton.FlatAppearance.BorderColor = theme.Colors.Border;
            _refreshButton.Click += OnRefreshClicked;

            connectionsPanel.Controls.AddRange(new Control[]
            {
                _connectionsList, _acceptButton, _rejectButton, _revokeButton, _refreshButton
            });

            // Status footer.
            _statusLabel = new Label
            {
                Text = "",
                Font = new System.Drawing.Font(theme.FontFamily, theme.FontSizeSmall),
                ForeColor = theme.Colors.TextSecondary,
                AutoSize = false,
                Size = new Size(620, 24),
                Margin = new Padding(0, 8, 0, 0)
            };

            contentStack.Controls.Add(identityPanel);
            contentStack.Controls.Add(peerPanel);
            contentStack.Controls.Add(connectionsPanel);
            contentStack.Controls.Add(_statusLabel);

            Controls.Add(contentStack);

            // Loading is deferred until the control becomes visible instead of running in the
            // constructor.
            VisibleChanged += OnVisibleChanged;
        }

        // ---------------------------------------------------------------
        // Layout helpers
        // ---------------------------------------------------------------

        private Panel CreateSectionPanel(string title, int height)
        {
            // Each section is a 620-pixel-wide surface panel with its title at the top left;
            // callers place their own controls from y = 34 downward, below the title.
            var panel = new Panel
            {
                Size = new Size(620, height),
                BackColor = _theme.Colors.Surface,
                Margin = new Padding(0, 0, 0, 12)
            };

            var caption = new Label
            {
                Text = title,
                Font = new System.Drawing.Font(_theme.FontFamily, _theme.FontSizeNormal, FontStyle.Bold),
                ForeColor = _theme.Colors.TextPrimary,
                AutoSize = true,
                Location = new Point(12, 8)
            };
            panel.Controls.Add(caption);
            return panel;
        }

        private Button CreateActionButton(string text, Color accent, Point location)
        {
            // The nested FlatAppearance initializer sets BorderSize on the button's existing
            // FlatAppearance object instead of assigning a new one.
            return new Button
            {
                Text = text,
                Font = new System.Drawing.Font(_theme.FontFamily, _theme.FontSizeSmall, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = accent,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(100, 32),
                Location = location,
                Cursor = Cursors.Hand,
                Enabled = false,
                FlatAppearance = { BorderSize = 0 }
            };
        }

        // ---------------------------------------------------------------
        // Data loading
        // ---------------------------------------------------------------

        private async void OnVisibleChanged(object? sender, EventArgs e)
        {
            // Hiding the control also raises VisibleChanged, so only a change to visible triggers
            // a load; design mode and disposed controls are skipped.
            if (!Visible || DesignMode || IsDisposed)
            {
                return;
            }

            // OnVisibleChanged is async void, so ReloadAsync must not throw; it catches its own
            // failures.
            await ReloadAsync();
        }

        /// <summary>
        /// Fetches the network list and applies it on the UI thread. It is internal so tests can
        /// await a load; elsewhere it is started without awaiting after refreshes, sent requests
        /// and link actions.
        /// </summary>
        internal async Task ReloadAsync()
        {
            NetworkListResult result;
            try
            {
                // ConfigureAwait(false) means the rest of the method may run on a pool thread,
                // which is why the InvokeRequired check follows.
                result = await _network.GetNetworkListAsync(_lifetimeCts.Token)
                    .ConfigureAwait(false);

                // The view may have been disposed while the request was out; nothing is rendered
                // in that case.
                if (IsDisposed)
                {
                    return;
                }

                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => ApplyResult(result)));
                    return;
                }

                ApplyResult(result);
            }
            catch (OperationCanceledException)
            {
                // Cancelled during view teardown; nothing to render.
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load network settings");
                // SetStatus marshals to the UI thread itself, so this call works when the catch
                // runs on a pool thread.
                SetStatus("Unable to load network data. Check connectivity.", isError: true);
            }
        }

        private void ApplyResult(NetworkListResult result)
        {
            // A failed result returns before any control is touched, so the key, toggles and rows
            // from the previous successful load stay on screen under the error status.
            _lastResult = result;

            if (!result.Success)
            {
                SetStatus(result.ErrorMessage ?? "Network unavailable.", isError: true);
                return;
            }

            // Clears any earlier error before the fields are refreshed.
            SetStatus("", isError: false);
            // Setting Checked below raises CheckedChanged; the flag makes those events return
            // early so a load never writes the same values back to the server. The finally clears
            // the flag even if a property setter throws.
            _suppressToggleEvents = true;
            try
            {
                if (result.Self is { } self)
                {
                    // A blank key shows "(awaiting server)"; OnCopyKeyClicked rejects that
                    // parenthesized placeholder.
                    _networkKeyBox.Text = string.IsNullOrWhiteSpace(self.NetworkKey)
                        ? "(awaiting server)"
                        : self.NetworkKey;
                    _optInCheck.Checked = self.NetworkOptIn;
                    _shareBanGlobalCheck.Checked = self.ShareBanGlobal;
                    _shareWatchGlobalCheck.Checked = self.ShareWatchGlobal;
                    _displayNameValue.Text = string.IsNullOrWhiteSpace(self.DisplayName)
                        ? string.Empty
                        : $"Tenant: {self.DisplayName}";
                }
                else
                {
                    // When the result has no Self, the three toggles keep whatever state they
                    // already had.
                    _networkKeyBox.Text = "(no identity)";
                    _displayNameValue.Text = string.Empty;
                }
            }
            finally
            {
                _suppressToggleEvents = false;
            }

            // Each peer is passed as an object and becomes its row's tag, which PaintConnectionRow
            // and SelectedPeer cast back to NetworkPeer.
            var items = result.Connections
                .Select(peer => (object)peer)
                .ToArray();
            _connectionsList.SetItems(items);
            // Runs after the rows are replaced so the action buttons match whichever peer, if any,
            // is now selected.
            UpdateActionButtons();
        }

        private void PaintConnectionRow(in RowPaintContext ctx)
        {
            // Rows whose tag is not a NetworkPeer are left blank.
            if (ctx.Tag is not NetworkPeer peer)
            {
                return;
            }

            var fg = ctx.Theme.Colors.TextPrimary;
            for (int i = 0; i < ctx.ColumnRects.Length; i++)
            {
                var cellRect = ctx.ColumnRects[i];
                // Example: a Venue cell at X = 12 with width 220 becomes X = 22 with width 200 for
                // the text.
                var padded = new Rectangle(cellRect.X + CellHPaddingPx, cellRect.Y,
                    cellRect.Width - (CellHPaddingPx * 2), cellRect.Height);
                // The column index picks the value: 0 is the name, 1 the formatted status, 2 the
                // sharing summary; any extra column draws empty text.
                string text = i switch
                {
                    0 => peer.Name,
                    1 => FormatStatus(peer.Status),
                    2 => FormatSharing(peer.ShareBan, peer.ShareWatch),
                    _ => string.Empty,
                };
                DrawingHelper.DrawCellText(ctx.Graphics, padded, text, _rowFont, fg, HorizontalAlignment.Left);
            }
        }

        /// <summary>
        /// Known statuses match case-insensitively and are shown capitalized, so "ACTIVE" shows
        /// "Active"; an unknown value such as "paused" is shown unchanged, and null shows
        /// "Unknown".
        /// </summary>
        private static string FormatStatus(string status) => status?.ToLowerInvariant() switch
        {
            "pending" => "Pending",
            "active" => "Active",
            "revoked" => "Revoked",
            "rejected" => "Rejected",
            _ => status ?? "Unknown"
        };

        /// <summary>
        /// Example: ban true and watch false gives "Ban"; both false gives "-".
        /// </summary>
        private static string FormatSharing(bool ban, bool watch)
        {
            return (ban, watch) switch
            {
                (true, true) => "Ban + Watch",
                (true, false) => "Ban",
                (false, true) => "Watch",
                _ => "-"
            };
        }

        private void UpdateActionButtons()
        {
            var peer = SelectedPeer();
            ApplyActionsForPeer(peer);
        }

        private void ApplyActionsForPeer(NetworkPeer? peer)
        {
            // A missing peer or a null status leaves statusLower null, so all three buttons are
            // disabled.
            string? statusLower = peer?.Status?.ToLowerInvariant();
            // Accept and Reject apply only to pending links and Revoke only to active ones;
            // rejected or revoked rows enable none of them.
            bool pending = statusLower == "pending";
            bool active = statusLower == "active";

            _acceptButton.Enabled = pending;
            _rejectButton.Enabled = pending;
            _revokeButton.Enabled = active;
        }

        private NetworkPeer? SelectedPeer()
        {
            // The test index wins when it points at a NetworkPeer; otherwise, including when the
            // tag at that index is not a peer, the list's real selection is used.
            if (_testingSelectedIndex is { } forcedIndex)
            {
                var forced = _connectionsList.GetItemTag(forcedIndex) as NetworkPeer;
                if (forced is not null)
                {
                    return forced;
                }
            }
            return _connectionsList.SelectedItemTag as NetworkPeer;
        }

        // ---------------------------------------------------------------
        // Event handlers
        // ---------------------------------------------------------------

        private void OnCopyKeyClicked(object? sender, EventArgs e)
        {
            // The placeholders "(awaiting server)", "(no identity)" and "Loading…" are refused,
            // and any text starting with "(" counts as a placeholder.
            string key = _networkKeyBox.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(key) || key.StartsWith("(", StringComparison.Ordinal)
                || string.Equals(key, "Loading…", StringComparison.Ordinal))
            {
                SetStatus("No network key to copy yet.", isError: true);
                return;
            }

            try
            {
                // Clipboard access can throw, for example when another process holds the
                // clipboard; the catch turns that into a status message.
                Clipboard.SetText(key);
                SetStatus("Network key copied to clipboard.", isError: false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Clipboard copy failed");
                SetStatus("Could not access clipboard.", isError: true);
            }
        }

        private async void OnGlobalTogglesChanged(object? sender, EventArgs e)
        {
            // Changes made by ApplyResult or SetGlobalTogglesForTesting return here without
            // saving.
            if (_suppressToggleEvents)
            {
                return;
            }
            // This is an async void handler; SaveGlobalTogglesAsync catches its own exceptions.
            await SaveGlobalTogglesAsync();
        }

        /// <summary>
        /// Sends the current state of all three global checkboxes, not just the one that changed,
        /// so once queued saves finish the server holds the last combination sent.
        /// </summary>
        internal async Task SaveGlobalTogglesAsync()
        {
            try
            {
                // If the wait is cancelled, the gate was never taken, so returning before the
                // try/finally keeps Release from running without a matching wait.
                await _saveGate.WaitAsync(_lifetimeCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The view was torn down while waiting for the gate.
                return;
            }
            try
            {
                var result = await _network.SaveNetworkOptInAsync(
                    _optInCheck.Checked,
                    _shareBanGlobalCheck.Checked,
                    _shareWatchGlobalCheck.Checked,
                    _lifetimeCts.Token).ConfigureAwait(false);

                if (IsDisposed)
                {
                    return;
                }

                // The result is applied on the UI thread, and every save uses the same fixed
                // success text.
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => ApplyOperationResult(result, "Sharing preferences saved.")));
                }
                else
                {
                    ApplyOperationResult(result, "Sharing preferences saved.");
                }
            }
            catch (OperationCanceledException)
            {
                // Ignore cancellation during save — the view is being torn down.
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to save network sharing toggles");
                SetStatus("Failed to save sharing preferences.", isError: true);
            }
            finally
            {
                try
                {
                    // Release pairs with the successful WaitAsync above and runs after every
                    // outcome, so a failed save does not block later saves.
                    _saveGate.Release();
                }
                catch (ObjectDisposedException)
                {
                    // The view was disposed while the save was in flight.
                }
            }
        }

        private async void OnRequestLinkClicked(object? sender, EventArgs e)
        {
            // The text is trimmed and upper-cased before sending; input that is only whitespace
            // counts as empty.
            string key = (_peerKeyBox.Text ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(key))
            {
                _requestStatusLabel.Text = "Enter a network key first.";
                _requestStatusLabel.ForeColor = _theme.Colors.HealthRed;
                return;
            }

            // The button stays disabled while the request runs so repeated clicks cannot send
            // duplicate requests; the finally re-enables it on every outcome unless the view is
            // disposed.
            _requestLinkButton.Enabled = false;
            try
            {
                var result = await _network.RequestLinkAsync(
                    key, _shareBanCheck.Checked, _shareWatchCheck.Checked, _lifetimeCts.Token)
                    .ConfigureAwait(false);

                if (IsDisposed)
                {
                    return;
                }

                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => AfterRequestLink(result)));
                }
                else
                {
                    AfterRequestLink(result);
                }
            }
            catch (OperationCanceledException)
            {
                // View teardown mid-request; the panel is gone, nothing else to do.
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Request link failed");
                // Failure text goes to the request status label, not the footer, and is marshaled
                // to the UI thread when this code runs on a pool thread.
                if (!IsDisposed)
                {
                    Action showFailure = () =>
                    {
                        _requestStatusLabel.Text = "Request failed. Try again.";
                        _requestStatusLabel.ForeColor = _theme.Colors.HealthRed;
                    };
                    if (InvokeRequired)
                    {
                        BeginInvoke(showFailure);
                    }
                    else
                    {
                        showFailure();
                    }
                }
            }
            finally
            {
                if (!IsDisposed)
                {
                    // ConfigureAwait(false) may leave this on a pool thread, so re-enabling the
                    // button is posted to the UI thread in that case.
                    if (InvokeRequired)
                    {
                        BeginInvoke(new Action(() => _requestLinkButton.Enabled = true));
                    }
                    else
                    {
                        _requestLinkButton.Enabled = true;
                    }
                }
            }
        }

        private void AfterRequestLink(NetworkOperationResult result)
        {
            // On success the key box is cleared and the list reloaded without awaiting, so the new
            // link shows up; on failure the typed key stays in place for a retry.
            if (result.Success)
            {
                _requestStatusLabel.Text = "Request sent.";
                _requestStatusLabel.ForeColor = _theme.Colors.HealthGreen;
                _peerKeyBox.Clear();
                _ = ReloadAsync();
            }
            else
            {
                _requestStatusLabel.Text = result.ErrorMessage ?? "Request failed.";
                _requestStatusLabel.ForeColor = _theme.Colors.HealthRed;
            }
        }

        private void OnAcceptClicked(object? sender, EventArgs e)
        {
            // Accept, Reject and Revoke all go through ConfirmActionAsync with the action word
            // sent to the server; the task is discarded because that method handles its own
            // errors.
            _ = ConfirmActionAsync("accept", "Connection accepted.");
        }

        private void OnRejectClicked(object? sender, EventArgs e)
        {
            _ = ConfirmActionAsync("reject", "Connection rejected.");
        }

        private void OnRevokeClicked(object? sender, EventArgs e)
        {
            _ = ConfirmActionAsync("revoke", "Connection revoked.");
        }

        private async Task ConfirmActionAsync(string action, string successMessage)
        {
            // The peer is read before the await, so changing the selection while the call runs
            // does not change which link is acted on.
            var peer = SelectedPeer();
            if (peer is null)
            {
                SetStatus("Select a connection first.", isError: true);
                return;
            }

            try
            {
                var result = await _network.ConfirmLinkAsync(peer.Serial, action, _lifetimeCts.Token)
                    .ConfigureAwait(false);

                if (IsDisposed)
                {
                    return;
                }

                if (InvokeRequired)
                {
                    // The list reloads after both success and failure so the rows and button
                    // states reflect the server's current data.
                    BeginInvoke(new Action(() =>
                    {
                        ApplyOperationResult(result, successMessage);
                        _ = ReloadAsync();
                    }));
                }
                else
                {
                    ApplyOperationResult(result, successMessage);
                    _ = ReloadAsync();
                }
            }
            catch (OperationCanceledException)
            {
                // Ignore cancellation during action — the view is being torn down.
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Confirm link action {Action} failed", action);
                // Example: an exception while revoking shows "Failed to revoke connection."
                SetStatus($"Failed to {action} connection.", isError: true);
            }
        }

        private void OnRefreshClicked(object? sender, EventArgs e)
        {
            _ = ReloadAsync();
        }

        private void ApplyOperationResult(NetworkOperationResult result, string successMessage)
        {
            // Server-supplied error text is preferred; "Operation failed." is used only when it is
            // null.
            if (result.Success)
            {
                SetStatus(successMessage, isError: false);
            }
            else
            {
                SetStatus(result.ErrorMessage ?? "Operation failed.", isError: true);
            }
        }

        private void SetStatus(string message, bool isError)
        {
            // Callable from any thread: off the UI thread it re-posts itself with BeginInvoke, and
            // the re-posted call checks IsDisposed again.
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetStatus(message, isError)));
                return;
            }

            _statusLabel.Text = message;
            // Errors show in red and everything else in green; an empty message with isError false
            // clears the line.
            _statusLabel.ForeColor = isError ? _theme.Colors.HealthRed : _theme.Colors.HealthGreen;
        }

        // ---------------------------------------------------------------
        // Test hooks
        // ---------------------------------------------------------------

        internal string NetworkKeyForTesting => _networkKeyBox.Text;
        /// <summary>
        /// These properties expose control state to tests and read it directly from the controls.
        /// </summary>
        internal bool OptInForTesting => _optInCheck.Checked;
        internal bool ShareBanGlobalForTesting => _shareBanGlobalCheck.Checked;
        internal bool ShareWatchGlobalForTesting => _shareWatchGlobalCheck.Checked;
        internal string StatusTextForTesting => _statusLabel.Text;
        internal Color StatusColorForTesting => _statusLabel.ForeColor;
        internal int ConnectionCountForTesting => _connectionsList.ItemCount;
        internal bool AcceptEnabledForTesting => _acceptButton.Enabled;
        internal bool RejectEnabledForTesting => _rejectButton.Enabled;
        internal bool RevokeEnabledForTesting => _revokeButton.Enabled;

        internal void SelectConnectionForTesting(int index)
        {
            // An out-of-range index clears the override, so SelectedPeer goes back to the list's
            // real selection; in both cases the buttons are recomputed.
            if (index < 0 || index >= _connectionsList.ItemCount)
            {
                _testingSelectedIndex = null;
                UpdateActionButtons();
                return;
            }

            _testingSelectedIndex = index;
            UpdateActionButtons();
        }

        internal void SetGlobalTogglesForTesting(bool optIn, bool shareBan, bool shareWatch)
        {
            // Sets the toggles without triggering a save; tests call SaveGlobalTogglesAsync when
            // they want the values sent.
            _suppressToggleEvents = true;
            try
            {
                _optInCheck.Checked = optIn;
                _shareBanGlobalCheck.Checked = shareBan;
                _shareWatchGlobalCheck.Checked = shareWatch;
            }
            finally
            {
                _suppressToggleEvents = false;
            }
        }

        // ---------------------------------------------------------------
        // Dispose
        // ---------------------------------------------------------------

        protected override void Dispose(bool disposing)
        {
            // Unhooks the visibility and toggle handlers first so teardown does not start new
            // loads or saves, then cancels in-flight calls before disposing the token source, gate
            // and row font. Disposing the gate here is why the Release in SaveGlobalTogglesAsync
            // catches ObjectDisposedException.
            if (disposing && !_lifetimeDisposed)
            {
                _lifetimeDisposed = true;
                VisibleChanged -= OnVisibleChanged;
                _optInCheck.CheckedChanged -= OnGlobalTogglesChanged;
                _shareBanGlobalCheck.CheckedChanged -= OnGlobalTogglesChanged;
                _shareWatchGlobalCheck.CheckedChanged -= OnGlobalTogglesChanged;

                _lifetimeCts.Cancel();
                _lifetimeCts.Dispose();
                _saveGate.Dispose();
                _rowFont.Dispose();
            }
            // The base class disposal runs on every call, including calls with disposing false and
            // repeat calls skipped by the guard above.
            base.Dispose(disposing);
        }
    }
}
