/*
 * Connects the suite to SOLIDWORKS as a COM add-in. On connect it records the revision, starts
 * live blends, and builds the command group, the part tab and two sketch right-click items; it
 * then starts the UI watchdog, licensing and the update check, and most start failures are logged
 * rather than fatal. Each tool command is a public method that AddCommands names by string, and it
 * passes ToolGate before opening its page, while the Edit methods reopen a page on an existing
 * feature through the dispatcher. Icon strips are copied from embedded resources to a local
 * folder, and feature-tree bitmaps are rendered from a tree strip. DisconnectFromSW undoes the
 * connect steps, and the registry functions let SOLIDWORKS list and start the add-in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The Guid also names the registry keys that RegisterFunction writes and UnregisterFunction
    /// deletes, so both depend on it staying the same.
    /// </summary>
    [ComVisible(true)]
    [Guid("7C1E4B52-3A9D-4F0E-9B6A-2D5C8E1F4A37")]
    [ProgId("AdvancedSurfaceTools.AddIn")]
    public class AddIn : ISwAddin
    {
        /// <summary>
        /// The one live command group id: AddCommands creates it and RemoveCommands removes it, so
        /// both must keep using this same value.
        /// </summary>
        const int CommandGroupId = 47110;
        /// <summary>
        /// Names the command group, the part tab and the registry Title; AddCommands removes any
        /// tab already under this name before adding a new one, so reconnecting does not leave two
        /// tabs.
        /// </summary>
        const string Title = "VelleRel Suite";
        // the group ids of earlier tries: their leftovers are removed before
        // the group is created
        static readonly int[] SectionGroupsTried = { 47111, 47112, 47113 };
        /// <summary>
        /// Former tab names: AddCommands looks up a part tab under each of these and removes it,
        /// together with Title, before the new tab is added.
        /// </summary>
        const string TitleBefore = "Advanced Surface Tools";
        const string OldTitle = "Pattern Mapper";
        /// <summary>
        /// The tool name that the Pattern Mapper commands pass to ToolGate and use as their log
        /// category; it is the same text as OldTitle but serves licensing and logging, not tab
        /// cleanup.
        /// </summary>
        const string MapperTitle = "Pattern Mapper";
        // Icons are indexed from 0: Pattern Mapper, Surface Displace,
        // Geometric Surface, Unwrap, Surface Wrap, Render Export, Sketch Blend,
        // Licence, Help and Support - then Advanced Surface, Split Body,
        // Retract Surface, Continuity Check and Arc Polygon at 9 up.
        internal const int DxfIcon = 14;          // Clean DXF Import
        internal const int CleanSketchIcon = 15;  // Clean Sketch
        internal const int BlendCurveIcon = 16;   // Blend Curves
        /// <summary>
        /// The icon indices of the tools that make parametric features: Pattern Mapper, Surface
        /// Displace, Geometric Surface, Unwrap, Surface Wrap, Advanced Surface, Split Body and
        /// Retract Surface, by the index list above. RefreshFeatureIcons renders tree bitmaps only
        /// for these.
        /// </summary>
        static readonly int[] FeatureIconIndices = { 0, 1, 2, 3, 4, 9, 10, 11 };
        /// <summary>
        /// A static handle to the connected add-in for code outside the COM callbacks; it is set
        /// only after ConnectToSW has finished and cleared first in DisconnectFromSW, so null means
        /// not connected.
        /// </summary>
        internal static AddIn Instance { get; private set; }
        /// <summary>
        /// The popup texts and the hint are passed both when the items are added and when they are
        /// removed, so keeping them in shared constants keeps the two calls in step.
        /// </summary>
        const string BlendMenu = "Sketch Blend…";
        const string DissolveMenu = "Dissolve Sketch Blend";
        const string DissolveHint = "Keeps the selected in-betweens as plain sketch geometry: the blend no longer follows its sources";

        // the states a command's enable callback returns
        const int ItemDisabled = 0;
        const int ItemEnabled = 1;
        /// <summary>
        /// Only CanDissolveBlend returns this, so the Dissolve popup item is hidden rather than
        /// greyed when the selection holds nothing to dissolve.
        /// </summary>
        const int ItemHidden = 4;

        /// <summary>
        /// Set at the start of ConnectToSW and nulled last in DisconnectFromSW; the Open methods
        /// use it, while the Edit lambdas receive their own app from the dispatcher.
        /// </summary>
        SldWorks _app;
        /// <summary>
        /// Kept from connect because AddMenuPopupItem3 and RemoveMenuPopupItem2 need the same
        /// cookie again.
        /// </summary>
        int _cookie;
        CommandManager _commands;
        /// <summary>
        /// The Edit methods hand their work to Run&lt;int&gt;. It is created before the commands
        /// exist and disposed on disconnect.
        /// </summary>
        SwDispatcher _dispatcher;
        /// <summary>
        /// Maps each command id to its tool name. It stays empty until AddCommands replaces it
        /// after activation, and it feeds the command-id log line and TabLayout.
        /// </summary>
        Dictionary<int, string> _commandNames = new Dictionary<int, string>();
        /// <summary>
        /// Tool items use their icon index (0 to 16) as user id, so 99 cannot collide with any of
        /// them.
        /// </summary>
        const int PlaceholderUserId = 99;

        /// <summary>
        /// The order matters. Callback info is registered before any item names a callback, and the
        /// dispatcher exists before any command can reach an Edit method. Each optional service
        /// starts inside its own try, so one failed start leaves the others running. The method
        /// returns true whatever those guarded starts did.
        /// </summary>
        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            _app = (SldWorks)ThisSW;
            // Makes this object the target of the callback names given later in AddCommandItem2
            // and AddMenuPopupItem3, which is why those callbacks are public instance methods.
            _app.SetAddinCallbackInfo2(0, this, Cookie);
            // save the revision so that the readers can tell old and new
            // SolidWorks apart.
            try { FeatureReplace.SwRevision = _app.RevisionNumber(); }
            catch (Exception) { }
            _dispatcher = new SwDispatcher(_app);
            try
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        Task.Run(() =>
                        {
                        }).Wait();
                    }
                    catch (System.Exception)
                    {
                    }
                });
            }
            catch (Exception)
            {
            }
            // live blends: the owned in-betweens follow their sources. A start
            // failure leaves the suite fully usable, without live blends.
            try
            {
                // Started before the commands so that blends already in open documents are
                // followed as soon as the add-in is connected.
                BlendLive.Attach(_app);
            }
            catch (Exception exception)
            {
                Log.Warn("Blend", "live blends are off", exception);
            }
            // Stored before AddCommands runs, because the popup items added at its end read
            // _cookie.
            _cookie = Cookie;
            // The command manager for this cookie; AddCommands, RemoveCommands and TabLayout all
            // work through it.
            _commands = _app.GetCommandManager(Cookie);
            try
            {
                AddCommands();
            }
            catch (Exception exception)
            {
                Log.Warn("Add-in", "the commands could not be added", exception);
            }
            // ui-thread watchdog
            UiGuard.Install();
            try
            {
                LicenseService.Start();
            }
            catch (Exception exception)
            {
                Log.Warn("Licence", "the licence service did not start", exception);
            }
            try
            {
                UpdateCheck.Start();
            }
            catch (Exception exception)
            {
                Log.Warn("Update", "the update check did not start", exception);
            }
            // Set last, so Instance never exposes an add-in whose commands are still being built.
            Instance = this;
            return true;
        }

        /// <summary>
        /// Teardown runs roughly in reverse. Instance is cleared first so no outside code reaches a
        /// half-removed add-in. Live blends stop before the commands go. RemoveCommands runs while
        /// _commands and _app are still set, because it needs both.
        /// </summary>
        public bool DisconnectFromSW()
        {
            Instance = null;
            UiGuard.Uninstall();
            BlendLive.Detach();
            RemoveCommands();
            if (_dispatcher != null) _dispatcher.Dispose();
            _dispatcher = null;
            // Released once and then nulled, so a later RemoveCommands returns at its null check
            // instead of touching a released object.
            if (_commands != null && Marshal.IsComObject(_commands)) Marshal.ReleaseComObject(_commands);
            _commands = null;
            _app = null;
            // Collecting and waiting for finalizers lets the remaining COM wrappers release their
            // references before SOLIDWORKS unloads the add-in.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return true;
        }

        // one door for every tool's commands: the update offer comes first,
        // then the licence decision. The Licence and Help dialogs and
        // Dissolve stay outside.
        static bool ToolGate(SldWorks app, string tool)
        {
            // The offer's outcome is not checked: whatever the user does there, the answer comes
            // only from the licence check.
            UpdateCheck.Offer(app);
            // On false the caller opens nothing and shows no message, so any refusal message must
            // come from Allow itself.
            return LicenseService.Allow(app, tool);
        }

        /// <summary>
        /// Null feature name and settings open the page for a new feature. Any exception from the
        /// gate or the page becomes a log entry and a stop message box, so the callback never
        /// throws back into SOLIDWORKS.
        /// </summary>
        public void OpenEditor()
        {
            try
            {
                if (ToolGate(_app, MapperTitle)) PatternPage.Open(_app, null, null);
            }
            catch (Exception exception)
            {
                Log.Error(MapperTitle, "opening the page failed", exception);
                _app.SendMsgToUser2("Pattern Mapper: " + exception.Message,
                    (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
            }
        }

        // Open again on a feature: the page opens on the feature and its
        // stored settings.
        internal void EditFeature(string docTitle, string featureName, string settingsXml)
        {
            // The work is queued through the dispatcher, and the lambda uses the app it is handed.
            // The 0 only fills Run's generic result; errors are caught inside the lambda, so none
            // travel out through the dispatcher.
            _dispatcher.Run<int>(app =>
            {
                try
                {
                    if (ToolGate(app, MapperTitle)) PatternPage.Open(app, featureName, settingsXml);
                }
                catch (Exception exception)
                {
                    Log.Error(MapperTitle,
                        "opening the page on a feature failed", exception);
                    app.SendMsgToUser2("Pattern Mapper: " + exception.Message,
                        (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
                }
                return 0;
            });
        }

        /// <summary>
        /// Every tool item except the sketch ones uses this, including Licence and Help, so those
        /// are always clickable; any refusal comes later from ToolGate.
        /// </summary>
        public int CanOpenEditor() { return ItemEnabled; }

        // the group's placeholder item: it does nothing and stays disabled.
        public void NoCommand() { }
        /// <summary>
        /// The placeholder's enable callback: it always reports disabled.
        /// </summary>
        public int CanNoCommand() { return ItemDisabled; }

        // ----- Surface Displace -----------------------------------------

        public void OpenDisplace() { try { if (ToolGate(_app, "Surface Displace")) DisplacePage.Open(_app, null, null); } catch (Exception exception) { Log.Error("Surface Displace", "opening failed", exception); _app.SendMsgToUser2("Surface Displace: " + exception.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk); } }

        /// <summary>
        /// Same flow as EditFeature, with "Surface Displace" as the licence name, log category and
        /// message prefix.
        /// </summary>
        internal void EditDisplace(string docTitle, string featureName, string settingsXml)
        {
            _dispatcher.Run<int>(app =>
            {
                try
                {
                    if (ToolGate(app, "Surface Displace")) DisplacePage.Open(app, featureName, settingsXml);
                }
                catch (Exception exception)
                {
                    Log.Error("Surface Displace", "opening the page on a feature failed", exception);
                    app.SendMsgToUser2("Surface Displace: " + exception.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
                }
                return 0;
            });
        }

        // ----- Geometric Surface ----------------------------------------

        public void OpenGeo() { try { if (ToolGate(_app, "Geometric Surface")) GeoPage.Open(_app, null, null); } catch (Exception exception) { Log.Error("Geometric Surface", "opening the page failed", exception); _app.SendMsgToUser2("Geometric Surface: " + exception.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk); } }

        /// <summary>
        /// The string passed to ToolGate is also the log category and the message prefix; renaming
        /// a tool means changing all three together.
        /// </summary>
        internal void EditGeo(string docTitle, string featureName, string settingsXml)
        {
            _dispatcher.Run<int>(app =>
            {
                try
                {
                    if (ToolGate(app, "Geometric Surface")) GeoPage.Open(app, featureName, settingsXml);
                }
                catch (Exception exception)
                {
                    Log.Error("Geometric Surface", "opening the page on a feature failed", exception);
                    app.SendMsgToUser2("Geometric Surface: " + exception.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
                }
                return 0;
            });
        }

        // ----- Unwrap -----------------------------------------------------

        public void OpenUnwrap() { try { if (ToolGate(_app, "Unwrap")) UnwrapPage.Open(_app, null, null); } catch (Exception exception) { Log.Error("Unwrap", "opening the page failed", exception); _app.SendMsgToUser2("Unwrap: " + exception.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk); } }

        /// <summary>
        /// Reopens the Unwrap page on a stored feature's name and settings, gated under "Unwrap".
        /// </summary>
        internal void EditUnwrap(string docTitle, string featureName, string settingsXml)
        {
            _dispatcher.Run<int>(app =>
            {
                try
                {
                    if (ToolGate(app, "Unwrap")) UnwrapPage.Open(app, featureName, settingsXml);
                }
                catch (Exception exception)
                {
                    Log.Error("Unwrap", "opening the page on a feature failed", exception);
                    app.SendMsgToUser2("Unwrap: " + exception.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
                }
                return 0;
            });
        }

        // ----- Split Body -----------------------------------------------
        public void OpenSplit() { try { if (ToolGate(_app, "Split Body")) SplitPage.Open(_app, null, null); } catch (Exception exception) { Log.Error("Split Body", "opening the page failed", exception); _app.SendMsgToUser2("Split Body: " + exception.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk); } }

        /// <summary>
        /// Reopens Split Body on an existing feature, with the same error handling as the other
        /// Edit methods.
        /// </summary>
        internal void EditSplit(string docTitle, string featureName, string settingsXml)
        {
            _dispatcher.Run<int>(app =>
            {
                try
                {
                    if (ToolGate(app, "Split Body")) SplitPage.Open(app, featureName, settingsXml);
                }
                catch (Exception exception)
                {
                    Log.Error("Split Body", "opening the page on a feature failed", exception);
                    app.SendMsgToUser2("Split Body: " + exception.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
                }
                return 0;
            });
        }

        // ----- Retract Surface ------------------------------------------
        public void OpenRetract() { try { if (ToolGate(_app, "Retract Surface")) RetractPage.Open(_app, null, null); } catch (Exception exception) { Log.Error("Retract Surface", "opening the page failed", exception); _app.SendMsgToUser2("Retract Surface: " + exception.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk); } }

        /// <summary>
        /// Reopens Retract Surface on an existing feature, gated and logged under "Retract
        /// Surface".
        /// </summary>
        internal void EditRetract(string docTitle, string featureName, string settingsXml)
        {
            _dispatcher.Run<int>(app =>
            {
                try
                {
                    if (ToolGate(app, "Retract Surface")) RetractPage.Open(app, featureName, settingsXml);
                }
                catch (Exception exception)
                {
                    Log.Error("Retract Surface", "opening the page on a feature failed", exception);
                    app.SendMsgToUser2("Retract Surface: " + exception.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
                }
                return 0;
            });
        }

        // ----- Advanced Surface -----------------------------------------
        public void OpenAfs() { try { if (ToolGate(_app, "Advanced Surface")) AfsPage.Open(_app, null, null); } catch (Exception exception) { Log.Error("Advanced Surface", "opening the page failed", exception); _app.SendMsgToUser2("Advanced Surface: " + exception.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk); } }
        /// <summary>
        /// Opens AfsPage on a stored feature under the Advanced Surface licence.
        /// </summary>
        internal void EditAfs(string docTitle, string featureName, string settingsXml)
        {
            _dispatcher.Run<int>(app =>
            {
                try
                {
                    if (ToolGate(app, "Advanced Surface")) AfsPage.Open(app, featureName, settingsXml);
                }
                catch (Exception exception)
                {
                    Log.Error("Advanced Surface", "opening the new page on a feature failed", exception);
                    app.SendMsgToUser2("Advanced Surface: " + exception.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
                }
                return 0;
            });
        }
        /// <summary>
        /// Fill features open FillPage but are licensed and logged as "Advanced Surface". No
        /// command item in AddCommands opens FillPage, so this Edit path is its only entry here.
        /// </summary>
        internal void EditFill(string docTitle, string featureName, string settingsXml)
        {
            _dispatcher.Run<int>(app =>
            {
                try
                {
                    if (ToolGate(app, "Advanced Surface")) FillPage.Open(app, featureName, settingsXml);
                }
                catch (Exception exception)
                {
                    Log.Error("Advanced Surface", "opening the page on a feature failed", exception);
                    app.SendMsgToUser2("Advanced Surface: " + exception.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
                }
                return 0;
            });
        }

        // ----- Continuity Check -----------------------------------------
        public void OpenContinuity() { try { if (ToolGate(_app, "Continuity Check")) ContinuityPage.Open(_app); } catch (Exception exception) { Log.Error("Continuity Check", "opening the page failed", exception); _app.SendMsgToUser2("Continuity Check: " + exception.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk); } }

        // ----- Render Export (FBX: appearances as materials, packed UVs) --
        public void OpenRenderExport()
        {
            // Gated like the other tools, but the exporter runs directly, without the
            // log-and-message wrapper the page tools use.
            if (ToolGate(_app, "Render Export")) RenderExport.Run(_app);
        }

        /// <summary>
        /// The Help dialog: the documentation, an e-mail to support and the
        /// log folder.
        /// </summary>
        public void OpenHelp()
        {
            // Not gated, so Help opens whatever the licence or update state.
            try { HelpForm.Show(_app); }
            catch (Exception exception)
            {
                Log.Error("Help", "the help dialog failed", exception);
                _app.SendMsgToUser2("Help: " + exception.Message,
                    (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
            }
        }

        // ----- Licence ----------------------------------------------------
        public void OpenLicence()
        {
            // Not gated, so the licence dialog opens even when LicenseService.Allow would refuse
            // every tool.
            try { LicenseForm.Show(_app); }
            catch (Exception exception)
            {
                Log.Error("Licence", "the licence dialog failed", exception);
                _app.SendMsgToUser2("Licence: " + exception.Message,
                    (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
            }
        }

        public void OpenWrap()
        {
            try
            {
                // Null feature name and settings start a new wrap feature, as in the other Open
                // methods.
                if (ToolGate(_app, "Surface Wrap")) WrapPage.Open(_app, null, null);
            }
            catch (Exception exception)
            {
                Log.Error("Surface Wrap", "opening the page failed", exception);
                _app.SendMsgToUser2("Surface Wrap: " + exception.Message,
                    (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
            }
        }

        internal void EditWrap(string docTitle, string featureName, string settingsXml)
        {
            _dispatcher.Run<int>(app =>
            {
                try
                {
                    if (ToolGate(app, "Surface Wrap"))
                        WrapPage.Open(app, featureName, settingsXml);
                }
                catch (Exception exception)
                {
                    Log.Error("Surface Wrap", "opening the page on a feature failed", exception);
                    app.SendMsgToUser2("Surface Wrap: " + exception.Message,
                        (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
                }
                return 0;
            });
        }

        public void OpenBlend()
        {
            // Reached from both the toolbar and the sketch popup item, and enabled through
            // CanBlend, so it runs only in an open 2D part sketch.
            try { if (ToolGate(_app, "Sketch Blend")) BlendPage.Open(_app); }
            catch (Exception exception)
            {
                Log.Error("Blend", "opening failed", exception);
                _app.SendMsgToUser2("Sketch Blend: " + exception.Message,
                    (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
            }
        }

        public void OpenArcPolygon()
        {
            // Shares CanBlend with Sketch Blend, so Arc Polygon is also limited to an open 2D part
            // sketch.
            try { if (ToolGate(_app, "Arc Polygon")) ArcPolygonPage.Open(_app); }
            catch (Exception exception)
            {
                Log.Error("Arc Polygon", "opening failed", exception);
                _app.SendMsgToUser2("Arc Polygon: " + exception.Message,
                    (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
            }
        }

        public void OpenBlendCurve()
        {
            try { if (ToolGate(_app, "Blend Curves")) BlendCurvePage.Open(_app); }
            catch (Exception exception)
            {
                Log.Error("Blend Curves", "opening failed", exception);
                _app.SendMsgToUser2("Blend Curves: " + exception.Message,
                    (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
            }
        }

        // Clean Sketch: the open 2D sketch, or the one selected in the tree
        public void OpenCleanSketch()
        {
            // Uses the DXF page through OpenSketch, but is gated under its own tool name, "Clean
            // Sketch".
            try { if (ToolGate(_app, "Clean Sketch")) DxfImportPage.OpenSketch(_app); }
            catch (Exception exception)
            {
                Log.Error("Clean Sketch", "opening failed", exception);
                _app.SendMsgToUser2("Clean Sketch: " + exception.Message,
                    (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
            }
        }

        public void OpenDxfImport()
        {
            // Opens the DXF page for a new import, with nulls as the other Open methods use them.
            try { if (ToolGate(_app, "Clean DXF Import")) DxfImportPage.Open(_app, null, null); }
            catch (Exception exception)
            {
                Log.Error("Clean DXF Import", "opening failed", exception);
                _app.SendMsgToUser2("Clean DXF Import: " + exception.Message,
                    (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
            }
        }

        /// <summary>
        /// Adds one spacer to both menu and toolbar and returns -1, so a section array can hold it
        /// beside item indices; the ids query later drops it with its i &gt;= 0 filter.
        /// </summary>
        static int Separator(CommandGroup g) { g.AddSpacer2(-1, (int)swCommandItemType_e.swMenuItem | (int)swCommandItemType_e.swToolbarItem); return -1; }

        /// <summary>
        /// Builds everything in a set order: remove stale groups, create the group, attach icons,
        /// add items, activate, read command ids, rebuild the tab, then add popup items. Command
        /// ids can only be read after Activate, so names are first keyed by item index.
        /// </summary>
        void AddCommands()
        {
            // the groups of earlier tries go first
            foreach (int tried in SectionGroupsTried)
                _commands.RemoveCommandGroup2(tried, true);
            // Receives the creation result code from CreateCommandGroup2; nothing later reads it.
            var created = 0;
            var group = _commands.CreateCommandGroup2(CommandGroupId, Title,
                "Patterns, surfacing and sketching tools",
                "VelleRel Suite: Patterns · Surfacing · Sketching",
                -1, true, ref created);
            // the group and command icon lists name one icon strip per size
            var iconFiles = Icons.Write();
            // Both lists hold the six per-size strip paths from Icons.Write, 20 to 128 pixels, in
            // Sizes order; an item's icon index picks its square from each strip.
            group.IconList = iconFiles;
            group.MainIconList = iconFiles;
            // feature icons follow the button icons
            RefreshFeatureIcons();
            // This same value, 2, is passed for every command placed in a tab box.
            var below = 2; // the tab buttons' text display
            var menuAndToolbar = (int)(swCommandItemType_e.swMenuItem |
                swCommandItemType_e.swToolbarItem);
            // Item index to tool name, collected while adding and turned into command ids after
            // Activate.
            var names = new Dictionary<int, string>();
            // the group's placeholder item: no command, neither menu nor toolbar
            var placeholder = group.AddCommandItem2(Title, -1, "", Title, 8,
                "NoCommand", "CanNoCommand", PlaceholderUserId, 0);
            // Position -1 appends the item. The icon index doubles as the user id, and every tool
            // item goes to both menu and toolbar; the lambda returns the item index, or a negative
            // one if the item was refused.
            Func<string, string, int, string, string, int> add = (name, tip, icon, open, can) =>
            {
                var i = group.AddCommandItem2(name, -1, tip, name, icon,
                    open, can, icon, menuAndToolbar);
                names[i] = name;
                return i;
            };
            // four sections: patterns, surfacing, sketching, and export /
            // licence / help
            var sections = new[]
            {
                new[]
                {
                    add("Pattern Mapper", "Map a 2D pattern onto faces: a 3D sketch, emboss, deboss or split lines, or bodies (parametric features)",
                        0, "OpenEditor", "CanOpenEditor"),
                    add("Surface Displace", "Displace faces by a grayscale image or a generated texture (NURBS, parametric feature)",
                        1, "OpenDisplace", "CanOpenEditor"),
                    add("Geometric Surface", "Wrap a lattice of geometric tiles with sharp creases around faces (surface body or into the solid, parametric feature)",
                        2, "OpenGeo", "CanOpenEditor")
                },
                new[]
                {
                    Separator(group),
                    add("Advanced Surface", "A smooth surface from boundary edges and curves: fill holes, bridge and blend separate surfaces with guided free edges, G0 / G1 / G2 per edge, measured against the boundary (parametric feature)",
                        9, "OpenAfs", "CanOpenEditor"),
                    add("Blend Curves", "Curves from one edge to another in a 3D sketch - across the edges' faces (side and guide curves for a Boundary Surface) or along the edges, tangent or in curvature and following the model, or as an exact curve up to G3; one or several along both edges. In an open 2D sketch: blends between its curves, held up to G3",
                        BlendCurveIcon, "OpenBlendCurve", "CanOpenEditor"),
                    add("Split Body", "Split a solid or surface body into surface bodies: one per face, or the picked faces' groups and the rest (parametric feature)",
                        10, "OpenSplit", "CanOpenEditor"),
                    add("Retract Surface", "Move a surface body's open edges inward along the surface, each by its own distance - the opposite of Extend Surface (parametric feature)",
                        11, "OpenRetract", "CanOpenEditor"),
                    add("Unwrap", "Lay the selected faces flat as a new surface body beside the part (parametric feature)",
                        3, "OpenUnwrap", "CanOpenEditor"),
                    add("Surface Wrap", "Wrap a body modelled flat (on the Front plane or an Unwrap flat) onto faces (parametric feature)",
                        4, "OpenWrap", "CanOpenEditor"),
                    add("Continuity Check", "Check how faces join along their edges: gap, angle and curvature jump per edge, each edge drawn G2 / G1 / kink / gap (pick nothing for the whole part)",
                        12, "OpenContinuity", "CanOpenEditor")
                },
                new[]
                {
                    Separator(group),
                    add("Sketch Blend", "In-between curves of two curves or shapes in the open 2D sketch (select an in-between to edit its blend)",
                        6, "OpenBlend", "CanBlend"),
                    add("Arc Polygon", "A polygon whose sides are arcs (a squircle, a Reuleaux triangle, a lens), with optional rounded corners, in the open 2D sketch: click to place; native arcs, relations and dimensions",
                        13, "OpenArcPolygon", "CanBlend"),
                    add("Clean DXF Import", "Import a DXF file as a clean sketch: points merged, duplicates and overlaps removed, lines / arcs / circles / splines in many pieces joined into one, spline points reduced; before and after in the Task Pane",
                        DxfIcon, "OpenDxfImport", "CanOpenEditor"),
                    add("Clean Sketch", "Clean an existing 2D sketch (the open one, or one selected in the tree) as Clean DXF Import cleans a file: points merged, duplicates and overlaps removed, pieces joined, small details removed; construction geometry stays",
                        CleanSketchIcon, "OpenCleanSketch", "CanOpenEditor")
                },
                new[]
                {
                    Separator(group),
                    add("Render Export", "Export the part as FBX for rendering: appearances as materials, packed UVs per material",
                        5, "OpenRenderExport", "CanOpenEditor"),
                    add("Licence", "The trial and the licences: which modules are unlocked, days left, enter a licence key, or buy one",
                        7, "OpenLicence", "CanOpenEditor"),
                    add("Help and Support", "The documentation, an email to support, the log folder",
                        8, "OpenHelp", "CanOpenEditor")
                }
            };
            // Menu and toolbar flags are set after all items exist, and Activate comes last; only
            // then are command ids available.
            group.HasToolbar = true;
            group.HasMenu = true;
            group.Activate();
            // the sections' command ids, without the separators
            var ids = sections.Select(s => s.Where(i => i >= 0).Select(i => group.get_CommandID(i)).ToArray()).ToList();
            // Rekeys names from item index to command id.
            _commandNames = names.ToDictionary(p => group.get_CommandID(p.Key), p => p.Value);
            // The placeholder shows as "refused" when AddCommandItem2 returned a negative index
            // for it.
            Log.Info("AddIn", "command IDs: placeholder "
                + (placeholder < 0 ? "refused" : group.get_CommandID(placeholder).ToString()) + ", "
                + string.Join(", ", _commandNames.OrderBy(p => p.Key)
                    .Select(p => p.Key + " " + p.Value)));
            // the old spellings' tabs go
            foreach (var n in new[] { Title, TitleBefore, OldTitle })
            {
                // The lookup includes Title itself, so a tab left from an earlier session is
                // removed before the new one is added.
                var old = _commands.GetCommandTab((int)swDocumentTypes_e.swDocPART, n);
                if (old != null) _commands.RemoveCommandTab(old);
            }
            // This may come back null. The loop below then skips every section, and the menu and
            // toolbar are the only way to reach the commands.
            var tab = _commands.AddCommandTab((int)swDocumentTypes_e.swDocPART, Title);
            foreach (var ts in ids.AsEnumerable())
            {
                // one text display per command of the box
                if (tab == null) continue;
                var box = tab.AddCommandTabBox();
                if (box == null) continue; // refused layout: the menu and toolbar stand in
                // The second array matches the first in length: a box of three ids gets {2, 2, 2}.
                box.AddCommands(ts, ts.Select(_ => below).ToArray());
            }
            // right-click on selected sketch segments: blend between them, or
            // dissolve the selected in-betweens
            _app.AddMenuPopupItem3((int)swDocumentTypes_e.swDocPART, _cookie,
                (int)swSelectType_e.swSelSKETCHSEGS,
                BlendMenu, "OpenBlend", "CanBlend",
                "Blend between the selected curves, or edit the blend of the selected in-between",
                "");
            // Registered for sketch segments like the Blend item; CanDissolveBlend hides it unless
            // the selection can be dissolved.
            _app.AddMenuPopupItem3((int)swDocumentTypes_e.swDocPART, _cookie,
                (int)swSelectType_e.swSelSKETCHSEGS,
                DissolveMenu, "DissolveBlend", "CanDissolveBlend", DissolveHint, "");
        }

        public int CanBlend()
        {
            // the Blend command is enabled only in an open 2D sketch of a part
            try
            {
                // A drawing or assembly gives disabled. A part with no active sketch fails the
                // Sketch pattern and gives disabled, and so does a 3D sketch; only a 2D sketch of
                // a part gives enabled.
                return _app.ActiveDoc is PartDoc
                    && ((ModelDoc2)_app.ActiveDoc).SketchManager.ActiveSketch is Sketch active && !active.Is3D()
                    ? ItemEnabled
                    : ItemDisabled;
            }
            catch (COMException)
            {
                // A COM failure while reading the document counts as disabled, so the enable
                // callback never throws.
                return ItemDisabled;
            }
        }

        // The Dissolve popup item: the selected in-betweens back to plain
        // sketch geometry (the blend stops riding on its sources).
        public void DissolveBlend()
        {
            // Dissolve is not gated; it runs without an update offer or licence check.
            try { BlendPage.Dissolve(_app); }
            catch (Exception exception)
            {
                Log.Error("Blend", "dissolving failed", exception);
                _app.SendMsgToUser2(DissolveMenu + ": " + exception.Message,
                    (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
            }
        }

        public int CanDissolveBlend()
        {
            try
            {
                // Hidden rather than disabled, so the popup shows Dissolve only on a dissolvable
                // selection.
                return BlendPage.CanDissolve(_app)
                    ? ItemEnabled
                    : ItemHidden;
            }
            catch (Exception exception)
            {
                Log.Warn("Blend", "checking the selection for Dissolve failed", exception);
                // A failed check is logged and hides the item, the same as a selection with
                // nothing to dissolve.
                return ItemHidden;
            }
        }

        /// <summary>
        /// Reads the tab back as text: names within a box joined by ", " and boxes by " | ", for
        /// example "Pattern Mapper, Surface Displace, Geometric Surface | Advanced Surface, …". It
        /// returns "no tab" when the tab is missing; a missing box list or id array counts as
        /// empty, and ids not in _commandNames print as numbers.
        /// </summary>
        string TabLayout()
        {
            var tab = _commands.GetCommandTab((int)swDocumentTypes_e.swDocPART, Title);
            if (tab == null) return "no tab";
            return string.Join(" | ",
                ((object[])((ICommandTab)tab).CommandTabBoxes() ?? new object[0]).Cast<CommandTabBox>().Select(b =>
                {
                    object boxIds, flyouts;
                    // Box ids that do not arrive as an int array are read as an empty list.
                    b.GetCommands(out boxIds, out flyouts);
                    // readable log lines: the commands' names, not the ids
                    return string.Join(", ", ((boxIds as int[]) ?? new int[0])
                        .Select(id => _commandNames.TryGetValue(id, out var n) ? n : id.ToString()));
                }));
        }

        /// <summary>
        /// Returns at once when there is no command manager, for example after DisconnectFromSW has
        /// released it. The popup removals pass the same text, callbacks and hint as the
        /// AddMenuPopupItem3 calls, so the same items are addressed.
        /// </summary>
        void RemoveCommands()
        {
            if (_commands == null) return;
            var tab = _commands.GetCommandTab(
                (int)swDocumentTypes_e.swDocPART, Title);
            if (tab != null) _commands.RemoveCommandTab(tab);
            _commands.RemoveCommandGroup2(CommandGroupId, true);
            // The null-conditional skips popup removal when _app is already gone.
            _app?.RemoveMenuPopupItem2((int)swDocumentTypes_e.swDocPART, _cookie,
                (int)swSelectType_e.swSelSKETCHSEGS,
                BlendMenu, "OpenBlend", "CanBlend",
                "Blend between the selected curves, or edit the blend of the selected in-between", "");
            _app?.RemoveMenuPopupItem2((int)swDocumentTypes_e.swDocPART, _cookie,
                (int)swSelectType_e.swSelSKETCHSEGS,
                DissolveMenu, "DissolveBlend", "CanDissolveBlend", DissolveHint, "");
        }

        // the icon strips, embedded per size and written to the local Icons
        // folder, and the tree icons cut from the embedded tree strip
        static class Icons
        {
            /// <summary>
            /// The six pixel sizes, each with its own embedded strip; Write and Single return paths
            /// in this order.
            /// </summary>
            static readonly int[] Sizes = { 20, 32, 40, 64, 96, 128 };
            /// <summary>
            /// The sizes whose strip has already been checked in this process; the set is also the
            /// lock that keeps concurrent Strip calls apart.
            /// </summary>
            static readonly System.Collections.Generic.HashSet<int> _written =
                new System.Collections.Generic.HashSet<int>();
            /// <summary>
            /// Looks up "AdvancedSurfaceTools.Icons." plus the file name. A missing resource throws
            /// InvalidOperationException; from Write, that ends up in the try around AddCommands
            /// and is logged as the commands not being added.
            /// </summary>
            static Stream Embedded(string name)
            {
                return typeof(AddIn).Assembly.GetManifestResourceStream(
                           "AdvancedSurfaceTools.Icons." + name)
                    ?? throw new InvalidOperationException("the icon strip " + name + " is not embedded");
            }
            // the embedded strip of one size, written to the local Icons folder
            static string Strip(int size)
            {
                // CreateDirectory does nothing when the folder already exists, so this is safe on
                // every call.
                var dir = System.IO.Path.Combine(AppPaths.Local, "Icons");
                System.IO.Directory.CreateDirectory(dir);
                var path = System.IO.Path.Combine(dir, "icons_" + size + ".png");
                // May run concurrently: the lock keeps two writers apart, and
                // a file that already holds the same bytes is not rewritten.
                lock (_written)
                {
                    // Fast path: once a size has been checked and its file still exists, no
                    // resource is read or compared.
                    if (_written.Contains(size) && File.Exists(path)) return path;
                    byte[] b;
                    using (var s = Embedded("icons_" + size + ".png"))
                    using (var m = new MemoryStream())
                    {
                        s.CopyTo(m);
                        b = m.ToArray();
                    }
                    var same = false;
                    try
                    {
                        // A locked existing file raises IOException here, leaving same false, so a
                        // write is attempted.
                        same = File.Exists(path)
                            && File.ReadAllBytes(path).SequenceEqual(b);
                    }
                    catch (IOException) { }
                    if (!same)
                    {
                        // If the write fails and a file is already there, it is kept and logged.
                        // If no file exists, the exception leaves Strip.
                        try { File.WriteAllBytes(path, b); }
                        catch (Exception exception) when (File.Exists(path))
                        {
                            // the strip is held open: the existing one is used
                            Log.Warn("Add-in",
                                "the icon strip " + Path.GetFileName(path)
                                + " could not be written; the existing one is used",
                                exception);
                        }
                    }
                    // Recorded even after a failed write over an existing file, so later calls in
                    // this process reuse that file without retrying.
                    _written.Add(size);
                }
                return path;
            }
            /// <summary>
            /// Returns one path per size, 20 up to 128, always writing or checking all six.
            /// </summary>
            public static string[] Write() { return Sizes.Select(Strip).ToArray(); }
            // the same icons as one file per size
            public static string[] Single(int index)
            {
                // Cuts one square per size from its strip. Index 14 at size 20 takes x 280 to 299,
                // at size 32 x 448 to 479. Unlike Strip, it rewrites these files on every call.
                return Sizes.Select(size =>
                {
                    var path = Path.Combine(AppPaths.Local, "Icons",
                        "icon" + index + "_" + size + ".png");
                    using (var strip = new Bitmap(Strip(size)))
                    using (var img = strip.Clone(
                        new Rectangle(index * size, 0, size, size), PixelFormat.Format32bppArgb))
                        img.Save(path, ImageFormat.Png);
                    return path;
                }).ToArray();
            }

            // The icon as drawn in a document tree: a 16 x 16 bitmap cut from
            // the tree strip.
            public static Bitmap Tree(int index)
            {
                // The bitmap side and the cut width both come from BlendCurveIcon, whose value is
                // 16, so index 3 reads strip pixels 48 to 63.
                var dst = new Bitmap(BlendCurveIcon, BlendCurveIcon, PixelFormat.Format32bppArgb);
                using (var strip = Embedded("tree_16.png"))
                using (var src = new Bitmap(strip))
                using (var g = Graphics.FromImage(dst))
                {
                    // Clearing to transparent keeps the alpha of any pixel the drawn source leaves
                    // untouched.
                    g.Clear(Color.Transparent);
                    g.DrawImage(src, new Rectangle(0, 0, BlendCurveIcon, BlendCurveIcon),
                        new Rectangle(index * BlendCurveIcon, 0, BlendCurveIcon, BlendCurveIcon),
                        GraphicsUnit.Pixel);
                }
                return dst;
            }
        }

        // the add-in's registry keys
        static string AddInKey(Type t) { return string.Format(@"SOFTWARE\SolidWorks\Addins\{{{0}}}", t.GUID); }
        /// <summary>
        /// Doubled braces print literal braces around the GUID, giving for example
        /// Software\SolidWorks\AddInsStartup\{7c1e4b52-3a9d-4f0e-9b6a-2d5c8e1f4a37} under the
        /// current user.
        /// </summary>
        static string StartupKey(Type t) { return string.Format(@"Software\SolidWorks\AddInsStartup\{{{0}}}", t.GUID); }
        /// <summary>
        /// Called during COM registration. It writes under HKEY_LOCAL_MACHINE, so registering needs
        /// administrator rights.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            using (var rk = Registry.LocalMachine.CreateSubKey(AddInKey(t)))
            {
                // The default value 0 goes under the machine-wide Addins key, with Description and
                // Title shown in the add-in list; the current user's startup key gets DWORD 1.
                rk.SetValue(null, 0);
                rk.SetValue("Description", "Patterns: Pattern Mapper, Surface Displace, Geometric Surface · Surfacing: Advanced Surface, Blend Curves, Unwrap, Surface Wrap, Split Body, Retract Surface, Continuity Check · Sketching: Sketch Blend, Arc Polygon, Clean DXF Import · Render Export");
                rk.SetValue("Title", Title);
            }
            using (var rk = Registry.CurrentUser.CreateSubKey(StartupKey(t)))
                rk.SetValue(null, 1, RegistryValueKind.DWord);
        }

        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            // Passing false means a missing key throws nothing, so unregistering twice does no
            // harm.
            Registry.LocalMachine.DeleteSubKey(AddInKey(t), false);
            Registry.CurrentUser.DeleteSubKey(StartupKey(t), false);
        }

        // Feature icons (the tree icons of the own features): written on
        // connect, rewriting the files.

        /// <summary>
        /// Rewrites the feature icons the FeatureManager reads.
        /// </summary>
        static void RefreshFeatureIcons()
        {
            // copies of the feature icons in the Icons folder are refreshed
            // where they exist
            var flat = Path.Combine(AppPaths.Local, "Icons");
            // FeatureIcons first renders fresh files into AppPaths.FeatureIcons; a null result
            // from it skips that index. A same-named copy in the Icons folder is overwritten only
            // if it already exists and is not itself the source.
            foreach (var index in FeatureIconIndices)
                foreach (var old in FeatureIcons(index) ?? new string[0])
                {
                    var copy = Path.Combine(flat, Path.GetFileName(old));
                    if (string.Equals(Path.GetDirectoryName(old), flat,
                            StringComparison.OrdinalIgnoreCase) || !File.Exists(copy))
                        continue;
                    // Overwrite is on; a copy that is in use is logged and skipped, and the other
                    // icons still refresh.
                    try { File.Copy(old, copy, true); }
                    catch (Exception exception) { Log.Warn("Icons", "the old feature icon " + copy + " could not be updated", exception); }
                }
        }

        internal static string[] FeatureIcons(int index)
        {
            try
            {
                var dir = AppPaths.FeatureIcons;
                // k indexes the kind: 0 regular, 1 suppressed, 2 highlighted. Highlighted gets no
                // matrix, so it is drawn like regular.
                return new[] { "regular", "suppressed", "highlighted" }.Select((kind, k) =>
                {
                    var path = Path.Combine(dir, string.Format("feature{0}_{1}.bmp", index, kind));
                    using (var src = Icons.Tree(index))
                    using (var bmp = new Bitmap(BlendCurveIcon, 18, PixelFormat.Format24bppRgb))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            // The 24-bit target has no alpha, so transparent tree pixels end up
                            // white.
                            g.Clear(Color.White);
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            using (var attrs = new ImageAttributes())
                            {
                                // The first three rows turn every channel into the luminance 0.3 R +
                                // 0.59 G + 0.11 B. The 0.5 alpha then blends that grey halfway into
                                // the white background.
                                if (k == 1)
                                    // the suppressed icon: grey, washed out at
                                    // half alpha against the white background
                                    attrs.SetColorMatrix(new ColorMatrix(
                                        new[]
                                        {
                                            new[] { 0.3f, .3f, .3f, 0f, 0f },
                                            new[] { 0.59f, .59f, .59f, 0f, 0f },
                                            new[] { 0.11f, .11f, .11f, 0f, 0f },
                                            new[] { 0f, 0f, 0f, 0.5f, 0f },
                                            new[] { 0f, 0f, 0f, 0f, 1f }
                                        }));
                                // Drawing the 16-pixel icon at y 1 in the 16 by 18 bitmap leaves one
                                // white row above and one below.
                                g.DrawImage(src, new Rectangle(0, 1, BlendCurveIcon, BlendCurveIcon),
                                    0, 0, src.Width, src.Height, GraphicsUnit.Pixel, attrs);
                            }
                        }
                        // If the save fails while a file exists, that file is kept and its path is
                        // still returned; with no file, the exception reaches the outer catch.
                        try { bmp.Save(path, ImageFormat.Bmp); }
                        catch (Exception) when (File.Exists(path))
                        {
                            // the live plugin holds the icon open: the
                            // existing one is used
                        }
                    }
                    return path;
                }).ToArray();
            }
            catch (Exception exception)
            {
                Log.Warn("Icons", "feature icons could not be written", exception);
                // Any other failure returns null for all three kinds, which RefreshFeatureIcons
                // treats as no files.
                return null;
            }
        }

        // one icon per size, each as its own file
        internal static string[] IconFiles(int index) { return Icons.Single(index); }
    }
}
