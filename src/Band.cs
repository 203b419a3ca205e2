using System;

namespace DesktopSharing
{
    //conta i byte inviati dallo UDPSlave da quando la banda è stata creata
    public class Band
    {
        private DateTime inizio;
        private long byteInviati;

        public Band()
        {
            inizio = DateTime.Now;
            byteInviati = 0;
        }

        public void addByteInviati(int bytes)
        {
            // Not synchronized: UDPSlave and the tests lock on this Band before calling it.
            byteInviati += bytes;
        }

        public int getSecondi()
        {
            // Truncated to whole seconds, so this is 0 for the first second.
            return (int)(DateTime.Now - inizio).TotalSeconds;
        }

        public long getByteInviati()
        {
            return byteInviati;
        }
    }
}
