/*
 * Reads the cursor through Windows Forms: its position on screen and the size of the current
 * cursor.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DesktopSharing
{
    public class mousePointer
    {
        public mousePointer()
        {
            ;
        }

        public Point getPosition()
        {
            return Cursor.Position;
        }

        //Getting size of Cursor
        public Size getSize()
        {
            return Cursor.Current.Size;
        }

    }
}
