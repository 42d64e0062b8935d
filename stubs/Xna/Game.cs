// Stand-in for the parts of the XNA Framework (a renderer, not rebuilt) that the emulator calls.
namespace Microsoft.Xna.Framework
{
    public class Game
    {
    }
}
