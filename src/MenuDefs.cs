/*
 * Plain data holders for menus: an item with a jump target, icon and texts, and a program entry
 * with preview, current and target Y, and details.
 */
using Microsoft.Xna.Framework.Graphics;

namespace LordeNo
{
    class MenuItemDef
    {
        public int Goto;
        public Texture2D Ikona;
        public string Text = "";
        public string Info = "";
    }

    class MenuProgramDef
    {
        public Texture2D Preview;
        public int Ypos;
        public int toYpos;
        public ProgramInfoDef Details = new ProgramInfoDef();
        public int Xpos = 2500;
    }
}
