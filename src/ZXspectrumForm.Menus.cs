/*
 * Builds the emulator's menus and the actions behind them. MenusInit creates every entry through
 * Item, which wires the click to an action, turns any exception into a message box and records
 * optional check-mark and enabled tests in the shared MenuStates list. RefreshMenuChecks re-runs
 * those tests whenever a top menu opens. Actions that touch emulated hardware run inside
 * WhilePaused, which halts the CPU thread around them and then restores its earlier pause state.
 * Disk images, interfaces and memory choices are written to the application settings, where the
 * device resets and the next start read them back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using LordeNo.SaveDialogs;

namespace LordeNo
{
    /// <summary>The menus of the machine, hardware, tape, snapshots, screen and disks.</summary>
    public partial class ZXspectrumForm
    {
        /// <summary>Items with the tests of their check mark and of their being enabled (either may be null).</summary>
        static readonly List<Tuple<ToolStripMenuItem, Func<bool>, Func<bool>>> MenuStates = new List<Tuple<ToolStripMenuItem, Func<bool>, Func<bool>>>();

        /// <summary>The disk slots: the setting that keeps each image, read back by the device's reset.</summary>
        static readonly string[] DiskSettings = { "DivIDE_Master", "DivIDE_Slave", "MB03_CF", "MB03_SD_Master", "MB03_SD_Slave", "Element_SD_Master", "Element_SD_Slave" };
        const string TapeFilter = "Tape (*.tap;*.tzx)|*.tap;*.tzx", HdfFilter = "Disk image (*.hdf)|*.hdf", SdFilter = "Card image (*.hdf;*.img;*.raw)|*.hdf;*.img;*.raw";

        static Properties.Settings Settings { get { return Properties.Settings.Default; } }

        void MenusInit()
        {
            ToolStripMenuItem machine = new ToolStripMenuItem("&Machine"), hardware = new ToolStripMenuItem("&Hardware"),
                tape = new ToolStripMenuItem("T&ape"), snapshot = new ToolStripMenuItem("&Snapshot"),
                screen = new ToolStripMenuItem("S&creen"), disks = new ToolStripMenuItem("&Disks");

            // The foreach variable is a fresh copy on each pass, so each lambda captures its own
            // model.
            foreach (int model in new[] { ULA.ModelSpectrum48, ULA.ModelSpectrum128, ULA.ModelDidaktikGama, ULA.ModelDidaktikGama192,
                ULA.ModelSpectrumLamac528, ULA.ModelSpectrumTroller80, ULA.ModelSpectrumSparrow48, ULA.ModelElement })
                Item(machine, model == ULA.ModelDidaktikGama192 ? "Didaktik Gama 192" : model == ULA.ModelSpectrumSparrow48 ? "ZX Sparrow 48" : ULA.ModelName(model),
                    () => SelectModel(model), () => ULA.SelectedModel == model);
            machine.DropDownItems.Add(new ToolStripSeparator());
            Item(machine, "&Reset", ULA.Reset);
            Item(machine, "&NMI", Nmi);
            // The item is enabled only while eLeMeNt is the selected model, and the setup runs
            // with the CPU paused.
            Item(machine, "eLeMeNt &setup", () => WhilePaused(Element.EnterSetup), null, () => ULA.SelectedModel == ULA.ModelElement);
            Item(machine, "MB03 &extra button", MB03.ButtonExtra, null, () => MB03.Enable);
            // A null click makes an item that only holds a submenu.
            ToolStripMenuItem turbo = Item(machine, "&Turbo", null);
            foreach (int x in new[] { 1, 2, 4, 6, 8 })
                Item(turbo, "x" + x, () => ULA.ChangeHZ(x), () => Z80.Hz_multiplierX == x);
            ToolStripMenuItem joystick = Item(machine, "&Joystick", null);
            string[] joysticks = { "Cursor", "Kempston", "Sinclair 1", "Sinclair 2", "Protek" };
            for (int j = 0; j < joysticks.Length; j++)
            {
                // A for loop shares one variable across all passes, so without this copy every
                // lambda would see the final value of j.
                int type = j;
                Item(joystick, joysticks[j], () => ULA.Joystick = type, () => ULA.Joystick == type);
            }
            ToolStripMenuItem colours = Item(machine, "&Colours", null);
            Item(colours, "Original", () => SetColorMode(ULA.ColorModeOriginal), () => ULA.SelectedColorMode == ULA.ColorModeOriginal);
            Item(colours, "Monochrome", () => SetColorMode(ULA.ColorModeMonochrome), () => ULA.SelectedColorMode == ULA.ColorModeMonochrome);

            // The new state is the opposite of the current one, so the same item switches the
            // interface on and off.
            Item(hardware, "&DivIDE", () => SetDiskInterface(ULA.HW_Divide, !DivIDE.Enable), () => DivIDE.Enable);
            ToolStripMenuItem divideMemory = Item(hardware, "DivIDE &memory", null);
            string[] sizes = { "32 KB", "128 KB", "512 KB" };
            for (int m = 0; m < sizes.Length; m++)
            {
                int mapping = m;
                // Changing the size reloads DivIDE only when DivIDE is on, and that reload also
                // resets the machine.
                Item(divideMemory, sizes[m], () => { Settings.DivIDE_Memory = mapping; ReloadDivIDE(); }, () => Settings.DivIDE_Memory == mapping);
            }
            // The check mark shows that a ROM path is stored, not that the ROM loaded; choosing a
            // file stores the path and reloads DivIDE if it is on.
            Item(hardware, "DivIDE &ROM file...", () =>
            {
                string path = AskPath(new OpenFileDialog(), "DivIDE ROM, 8 KB (*.rom;*.bin)|*.rom;*.bin");
                if (path == null) return;
                Settings.DivIDE_ROM = path;
                ReloadDivIDE();
            }, () => Settings.DivIDE_ROM != "");
            Item(hardware, "M&B03", () => SetDiskInterface(ULA.HW_MB03, !MB03.Enable), () => MB03.Enable);
            Item(hardware, "D&80", () => SetDiskInterface(ULA.HW_D80, !D80.Enable), () => D80.Enable);
            hardware.DropDownItems.Add(new ToolStripSeparator());
            Item(hardware, "&AY", () => ULA.AYchip_Enable = !ULA.AYchip_Enable, () => ULA.AYchip_Enable);
            Item(hardware, "&SAA1099", () =>
            {
                // When SAA is off it is switched on through ULA.HW_Enable rather than by setting
                // the flag directly.
                if (Audio.SAA_Enable) Audio.SAA_Enable = false;
                else ULA.HW_Enable(ULA.HW_SAA);
            }, () => Audio.SAA_Enable);
            // The chained assignment gives the DMA flag and its stored setting the same new value.
            Item(hardware, "D&MA", () => DMA.DMA_enable = Settings.DMA = !DMA.DMA_enable, () => DMA.DMA_enable);
            // The item is greyed out while eLeMeNt is the selected model.
            Item(hardware, "eLeMeNt 16 MB memory", () => Element.Mem16MB = Settings.Mem16MB = !Settings.Mem16MB,
                () => Settings.Mem16MB, () => ULA.SelectedModel != ULA.ModelElement);
            Item(hardware, "&BT100 plotter", () => BT100controler.Enabled = !BT100controler.Enabled, () => BT100controler.Enabled);
            // The item is enabled only when a paper bitmap exists.
            Item(hardware, "BT100 &paper...", ShowPrinterPaper, null, () => ULA.PrinterPaper != null);

            Item(tape, "&Open...", () => OpenAsked(TapeFilter));
            Item(tape, "&Play", ULA.TapeControl_Play);
            Item(tape, "&Stop", ULA.TapeControl_Stop);
            Item(tape, "&Forward", ULA.TapeControl_Forward);
            tape.DropDownItems.Add(new ToolStripSeparator());
            Item(tape, "&Auto play", () => ULA.AutoPlay = !ULA.AutoPlay, () => ULA.AutoPlay);
            Item(tape, "Auto re&wind", () => ULA.TapeAutoRewind = !ULA.TapeAutoRewind, () => ULA.TapeAutoRewind);
            Item(tape, "Fast &loading", () => ULA.FastLoadingEnabled = !ULA.FastLoadingEnabled, () => ULA.FastLoadingEnabled);
            tape.DropDownItems.Add(new ToolStripSeparator());
            Item(tape, "&Record", Record, () => ULA.AudioRecord);
            Item(tape, "Sa&ve recording...", () =>
            {
                string path = AskPath(new SaveFileDialog(), "Tape (*.tap)|*.tap|TZX tape (*.tzx)|*.tzx");
                if (path != null) SaveRecording(path);
            }, null, () => ULA.SaveRecord != null && ULA.SaveRecord.Length > 0);

            Item(snapshot, "&Load...", () => OpenAsked("Snapshot (*.lsn;*.sna)|*.lsn;*.sna"));
            Item(snapshot, "&Save...", () =>
            {
                string path = AskPath(new SaveFileDialog(), "Snapshot (*.lsn)|*.lsn|48K/128K snapshot (*.sna)|*.sna");
                if (path != null) SaveSnapshot(path);
            });

            Item(screen, "&Save screenshot...", SaveData.SaveScreenshot);
            Item(screen, "&Load screen...", () => OpenAsked("Screen (*.scr)|*.scr"));

            string[] slots = { "DivIDE master", "DivIDE slave", "MB03 CF card", "MB03 SD card 1", "MB03 SD card 2", "eLeMeNt SD card 1", "eLeMeNt SD card 2" };
            for (int s = 0; s < slots.Length; s++)
            {
                int slot = s;
                // The slot item only holds Insert and Remove; its check mark shows that the slot's
                // setting holds a path.
                ToolStripMenuItem item = Item(disks, slots[s], null, () => (string)Settings[DiskSettings[slot]] != "");
                Item(item, "&Insert...", () =>
                {
                    // Slots 0 to 2 (the DivIDE drives and the MB03 CF card) take .hdf images only;
                    // the SD slots also accept .img and .raw.
                    string path = AskPath(new OpenFileDialog(), slot < 3 ? HdfFilter : SdFilter);
                    if (path != null) InsertDisk(slot, path);
                });
                Item(item, "&Remove", () => WhilePaused(() => RemoveDisk(slot)));
            }
            disks.DropDownItems.Add(new ToolStripSeparator());
            Item(disks, "Remove &all", () => WhilePaused(() =>
            {
                ULA.Remove_All_SD_IDE();
                // Clearing every slot's setting keeps the next reset from putting the images back.
                foreach (string setting in DiskSettings) Settings[setting] = "";
            }));

            ToolStripMenuItem[] menus = { machine, hardware, tape, snapshot, screen, disks };
            for (int i = 0; i < menus.Length; i++)
            {
                // The CPU thread changes some of the state (auto play, recorded blocks, paper) without the flag.
                menus[i].DropDownOpening += (sender, e) => RefreshMenuChecks();
                // Index 0 is left to the item already at the front of the bar, so the six menus
                // follow it in order.
                MenuBar.Items.Insert(1 + i, menus[i]);
            }
        }

        /// <summary>Adds an item that runs the action (a failure is shown, not thrown) and marks the check marks for refreshing.</summary>
        ToolStripMenuItem Item(ToolStripMenuItem menu, string text, Action click, Func<bool> check = null, Func<bool> enabled = null)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            // Items with no click action add no handler, so their clicks do nothing and never set
            // the refresh flag.
            if (click != null)
                item.Click += (sender, e) =>
                {
                    try
                    {
                        click();
                    }
                    catch (Exception ex)
                    {
                        // The ampersands of the access keys are removed so that the message title
                        // reads as plain text.
                        MessageBox.Show(ex.Message, text.Replace("&", ""), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    // The flag is set even when the action failed, since a failed action may
                    // already have changed some state.
                    Refreshni_ZaskrtnutiVsehoMoznyho = true;
                    // Under Mono the keys reach the window again only once it takes the focus back from a dialog.
                    Focus();
                };
            // Items with neither test are never refreshed and keep whatever state they were
            // created with.
            if (check != null || enabled != null) MenuStates.Add(Tuple.Create(item, check, enabled));
            menu.DropDownItems.Add(item);
            return item;
        }

        static void RefreshMenuChecks()
        {
            foreach (Tuple<ToolStripMenuItem, Func<bool>, Func<bool>> state in MenuStates)
            {
                // Each test runs on the UI thread and reads live emulator state, so the mark
                // reflects that moment rather than the last click.
                if (state.Item2 != null) state.Item1.Checked = state.Item2();
                if (state.Item3 != null) state.Item1.Enabled = state.Item3();
            }
        }

        /// <summary>Returns the file chosen in the dialog, or null.</summary>
        static string AskPath(FileDialog dialog, string filter)
        {
            dialog.Filter = filter;
            // Cancel or close gives null, which every caller treats as "do nothing".
            return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
        }

        static void OpenAsked(string filter)
        {
            string path = AskPath(new OpenFileDialog(), filter);
            if (path != null) OpenFile(path);
        }

        /// <summary>Runs the action with the CPU thread paused, then lets it go on unless it was paused before.</summary>
        static void WhilePaused(Action action)
        {
            // The earlier request is kept so that an action run while the user has paused the
            // machine does not start it again.
            bool paused = Z80.CPU_pause;
            Z80.CPU_pause = true;
            // Waits at most 20 × 50 ms = 1 s for the CPU thread to confirm the pause; after that
            // the action runs anyway.
            for (int i = 0; i < 20 && !Z80.CPU_is_paused; i++) Thread.Sleep(50);
            try
            {
                action();
            }
            finally
            {
                // The pause state is restored even if the action throws, and the exception still
                // reaches the caller, such as Item's message box.
                Z80.CPU_pause = paused;
            }
        }

        /// <summary>
        /// eLeMeNt boots from the ROM files in its folder (its reset makes the folder), Sparrow from
        /// ULA.ROM_Sparrow: without them the model stays off.
        /// </summary>
        internal static void SelectModel(int model)
        {
            // The exceptions thrown here reach Item's handler and are shown there, so the model
            // stays as it was.
            if (model == ULA.ModelSpectrumSparrow48 && ULA.ROM_Sparrow == null)
                throw new IOException("The Sparrow ROM images are not loaded");
            string roms = AppPath + "Content\\Roms\\Element\\";
            // An empty folder counts as missing, the same as no folder at all.
            if (model == ULA.ModelElement && (!Directory.Exists(roms) || Directory.GetFiles(roms).Length == 0))
                throw new IOException("The eLeMeNt ROMs are missing in " + roms);
            ChangeModel(model);
        }

        /// <summary>The NMI button: MB03 and eLeMeNt may refuse it.</summary>
        static void Nmi()
        {
            // When either device returns false from its NMI, no NMI reaches the Z80; otherwise the
            // check falls through to the next device and then to Z80.Nmi.
            if (MB03.Enable && !MB03.NMI()) return;
            if (ULA.SelectedModel == ULA.ModelElement && !Element.NMI()) return;
            Z80.Nmi();
        }

        /// <summary>Colour mode: the standard colours in colour or, for monochrome, in grey.</summary>
        static void SetColorMode(int mode)
        {
            // The tables are rebuilt first so that the loop starts from the original colours;
            // greying again would otherwise work on already grey values.
            VideoTablesInit();
            ULA.SelectedColorMode = mode;
            if (mode != ULA.ColorModeMonochrome) return;
            for (int i = 0; i < 16; i++)
            {
                uint c = ULA.ZXColorsUINT[i];
                // Weights of 30/59/11 % on the low, middle and high bytes: a low byte of 200, a
                // middle byte of 100 and a high byte of 0 give (6000 + 5900) / 100 = 119.
                uint grey = ((c & 0xFF) * 30 + (c >> 8 & 0xFF) * 59 + (c >> 16 & 0xFF) * 11) / 100;
                // The grey byte is copied into all three channels with full alpha, so 119 (0x77)
                // becomes 0xFF777777.
                ULA.ZXColorsUINT[i] = 0xFF000000 | grey * 0x10101;
            }
        }

        /// <summary>
        /// Switches DivIDE, MB03 or D80 on (HW_Enable switches the other two off) or off, then resets
        /// the machine. Firmware that cannot be loaded leaves the device off, with a message; the
        /// settings keep what is on for the next start.
        /// </summary>
        internal static void SetDiskInterface(int hw, bool on)
        {
            WhilePaused(() =>
            {
                try
                {
                    // Switching off touches only the named interface; the settings and the reset
                    // further down still run.
                    if (!on)
                    {
                        if (hw == ULA.HW_Divide) DivIDE.Enable = false;
                        if (hw == ULA.HW_MB03) MB03.Enable = false;
                        if (hw == ULA.HW_D80) D80.Enable = false;
                    }
                    else if (hw == ULA.HW_Divide)
                    {
                        Settings.DivIDE = true;
                        DivIDE.LoadSettings();
                    }
                    else if (hw == ULA.HW_MB03)
                    {
                        Settings.MB03 = true;
                        MB03.LoadSettings();
                        // LoadSettings leaves MB03 off when its firmware fails to load, so the
                        // flag is read back here to detect that.
                        if (!MB03.Enable) throw new IOException("MB03 firmware cannot be loaded from " + AppPath + "Content\\Roms\\MB03\\");
                    }
                    else
                    {
                        ULA.HW_Enable(hw);
                        // D80 takes the DivIDE ROM under its own d80.rom.
                        if (ULA.ROM_DivIDE == null) throw new IOException("D80 needs the DivIDE ROM (Hardware, DivIDE ROM file)");
                        // The reset runs only once the ROM check has passed; otherwise the
                        // exception skips it.
                        D80.Reset();
                    }
                }
                catch (IOException e)
                {
                    // Any load failure switches all three interfaces off, whichever one was being
                    // enabled.
                    DivIDE.Enable = MB03.Enable = D80.Enable = false;
                    MessageBox.Show(e.Message, "Hardware", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // The settings copy the enable flags after a success or a failure, so a failed
                // load is not retried at the next start; D80 has no setting here.
                Settings.DivIDE = DivIDE.Enable;
                Settings.MB03 = MB03.Enable;
                // The reset always runs, even after an error, so that the machine starts again
                // with the interfaces as they are now.
                ULA.Reset();
            });
        }

        /// <summary>A changed DivIDE ROM or memory size is loaded at once when DivIDE is on.</summary>
        static void ReloadDivIDE()
        {
            if (DivIDE.Enable) SetDiskInterface(ULA.HW_Divide, true);
        }

        static void ShowPrinterPaper()
        {
            Bitmap paper = null;
            // The bitmap is copied while the CPU thread is paused, so the window gets its own copy
            // rather than the image the emulation keeps drawing on.
            WhilePaused(() => paper = new Bitmap(ULA.PrinterPaper));
            // The window's height is capped at 600 pixels, and AutoScroll lets the whole paper be
            // scrolled.
            Form window = new Form { Text = "BT100 paper", AutoScroll = true, ClientSize = new Size(paper.Width + 20, Math.Min(paper.Height, 600)) };
            window.Controls.Add(new PictureBox { Image = paper, SizeMode = PictureBoxSizeMode.AutoSize });
            window.Show();
        }

        /// <summary>Starts a new recording of what the machine saves to tape, or stops it.</summary>
        public static void Record()
        {
            if (ULA.AudioRecord)
            {
                ULA.RecordSave_Stop();
                return;
            }
            // An empty array rather than null, so that Sa&ve recording stays disabled until a
            // block arrives.
            ULA.SaveRecord = new TzxDef[0];
            ULA.RecordSave_Start();
        }

        /// <summary>Writes the blocks recorded so far as a .tap file.</summary>
        public static void SaveRecording(string path)
        {
            // The extension is compared without regard to case: .tzx gets a TZX file, and every
            // other extension gets a .tap.
            File.WriteAllBytes(path, Path.GetExtension(path).ToLower() == ".tzx" ? SaveBinForm.TzxFile(ULA.SaveRecord) : SaveData.InterniTZX2TapFile(ULA.SaveRecord));
        }

        /// <summary>Saves the machine as .sna (128K form on the 128K models) or, for any other name, as .lsn.</summary>
        public static void SaveSnapshot(string path)
        {
            byte[] data = null;
            bool sna = Path.GetExtension(path).ToLower() == ".sna";
            // The flag passed to the .sna writer is true only for the 128K and eLeMeNt models; the
            // snapshot is taken with the CPU paused.
            WhilePaused(() => data = sna ? SoftList.SNP_SnapshotSave(ULA.SelectedModel == ULA.ModelSpectrum128 || ULA.SelectedModel == ULA.ModelElement)
                : SoftList.LSN_SnapshotSave());
            File.WriteAllBytes(path, data);
        }

        /// <summary>Puts the image into the slot (the one there comes out first); the setting keeps it for the next reset.</summary>
        public static void InsertDisk(int slot, string path)
        {
            // Slots 0, 2, 3 and 5 are the master, or first, device of their interface; slots 1, 4
            // and 6 are the slave or second card.
            bool master = slot == 0 || slot == 2 || slot == 3 || slot == 5;
            bool ok = false;
            string error = "";
            WhilePaused(() =>
            {
                // The old image comes out first and its setting is cleared, so a failed insert
                // leaves the slot empty rather than holding the old image.
                RemoveDisk(slot);
                if (slot < 2)
                {
                    ok = DivIDE.InsertHDD(path, master, false);
                    error = DivIDE.ErrorMessage;
                }
                else
                {
                    // Slot 2 is the MB03 CF card, which goes in as an IDE master disk; slots 3 to
                    // 6 are SD cards.
                    ok = slot == 2 ? IDE.InsertHDD(path, true) : IDE.InsertSD(path, master);
                    error = IDE.ErrorMessage;
                }
                if (ok) Settings[DiskSettings[slot]] = path;
                else RemoveDisk(slot);
            });
            // The exception is thrown only after WhilePaused returns, so the CPU runs again before
            // Item shows the message; an empty device error falls back to a generic text.
            if (!ok) throw new IOException(path + ": " + (error != "" ? error : "not a disk image"));
        }

        internal static void RemoveDisk(int slot)
        {
            bool master = slot == 0 || slot == 2 || slot == 3 || slot == 5;
            if (slot < 2) DivIDE.Remove_HDD(master);
            else if (slot == 2) IDE.Remove_HDD(true);
            else IDE.Remove_SD(master);
            // The setting is cleared for every slot, so the next reset of the device finds no
            // image for it.
            Settings[DiskSettings[slot]] = "";
        }
    }
}
