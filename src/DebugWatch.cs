/*
 * Shows the #watch values in a window that rebuilds its whole list every 250 ms. It reads
 * Z80.WatchData first and then Z80.WatchDataV2, with one row per entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LordeNo
{
    /// <summary>The #watch entries of the compiled program with their current values.</summary>
    public class DebugWatch : Form
    {
        ListView List = new ListView();
        Timer Tim = new Timer();

        public DebugWatch()
        {
            Text = "Watch";
            ClientSize = new Size(480, 240);
            List.View = View.Details;
            List.Dock = DockStyle.Fill;
            foreach (string C in new[] { "Name", "Value", "Start", "Min", "Max" }) List.Columns.Add(C, C == "Name" ? 160 : 75);
            Controls.Add(List);
            Tim.Interval = 250;
            Tim.Tick += Tim_Tick;
            Tim.Start();
        }

        /// <summary>
        /// The list is cleared and refilled on every tick, so entries added or removed in the watch
        /// lists show up within one interval.
        /// </summary>
        void Tim_Tick(object sender, EventArgs e)
        {
            List.BeginUpdate();
            List.Items.Clear();
            foreach (List<WatchDef> L in new[] { Z80.WatchData, Z80.WatchDataV2 })
                for (int i = 0; i < L.Count; i++)
                    List.Items.Add(new ListViewItem(new[] { L[i].Name, L[i].Value.ToString(), L[i].StartValue.ToString(), L[i].MinValue.ToString(), L[i].MaxValue.ToString() }));
            List.EndUpdate();
        }

        /// <summary>
        /// ZXspectrumForm.Debug_Watch is cleared so that the closed form is not used again.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Tim.Dispose();
            ZXspectrumForm.Debug_Watch = null;
            base.OnFormClosed(e);
        }
    }
}
