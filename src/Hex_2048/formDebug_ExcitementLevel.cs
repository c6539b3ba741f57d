/*
 * Hidden form holding a docked list box. Each constructor records its form in a static field, so
 * instance returns the most recently built form, or null before any is built.
 */
using System.Windows.Forms;

namespace Hex_2048
{
    public class formDebug_ExcitementLevel : Form
    {
        static formDebug_ExcitementLevel _instance;
        public static formDebug_ExcitementLevel instance => _instance;

        ListBox lbxSongs = new ListBox();

        public formDebug_ExcitementLevel()
        {
            _instance = this;
            this.Controls.Add(lbxSongs);
            lbxSongs.Dock = DockStyle.Fill;
            this.Hide();
        }
    }
}
