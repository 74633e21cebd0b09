using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Media;
using System.IO;

namespace PrismPPC
{
	/// <summary>
	/// Plays a WAV either from a file name or from a byte image held in memory.
	/// </summary>
	public class Sound: System.ComponentModel.Component
	{
		private byte[] m_soundBytes;
		private string m_fileName;
		private GCHandle m_pin;
		/// <summary>
		/// Both imports bind the same native PlaySound. The byte[] overload passes the WAV image
		/// instead of a name.
		/// </summary>
		[DllImport("CoreDll.DLL", EntryPoint = "PlaySound", SetLastError=true)]
        private static extern int WCE_PlaySound(string szSound, IntPtr hMod, int flags);

		[DllImport("CoreDll.DLL", EntryPoint = "PlaySound", SetLastError=true)]
        private static extern int WCE_PlaySoundBytes(byte[] szSound, IntPtr hMod, int flags);

        public Sound(string fileName)
        {
            m_fileName = fileName;
        }

        public Sound(Stream stream)
        {
            m_soundBytes = new byte[stream.Length];
            stream.Read(m_soundBytes, 0, (int)stream.Length);
            // Pinned for the Sound's life: asynchronous playback reads the bytes after Play returns.
            m_pin = GCHandle.Alloc(m_soundBytes, GCHandleType.Pinned);
        }

        protected override void Dispose(bool disposing)
        {
            if (m_pin.IsAllocated)
                m_pin.Free();
            base.Dispose(disposing);
        }
        //Flags for loading sounds 
		// 
		// SND_SYNC = 0x0000,  play synchronously (default) 
		// SND_ASYNC = 0x0001,  play asynchronously 
		// SND_NODEFAULT = 0x0002,  silence not default, if sound not found 
		// SND_MEMORY = 0x0004,  pszSound points to a memory file 
		// SND_LOOP = 0x0008,  loop the sound until next sndPlaySound 
		// SND_NOSTOP = 0x0010,  don't stop any currently playing sound 
		// SND_NOWAIT = 0x00002000, don't wait if the driver is busy 
		// SND_ALIAS = 0x00010000, name is a registry alias 
		// SND_ALIAS_ID = 0x00110000, alias is a pre d ID 
		// SND_FILENAME = 0x00020000, name is file name 
		// SND_RESOURCE = 0x00040004, name is resource name or pre d id
        private enum Flags
        {
			/// <summary>
			/// These values match the native PlaySound flags and must not be renumbered.
			/// </summary>
			SND_SYNC	=	0x00000000	, /* play synchronously (default) */
			SND_ASYNC	=	0x00000001	, /* play asynchronously */
			SND_NODEFAULT =	0x00000002	, /* silence not default, if sound not found */
			SND_MEMORY	=	0x00000004	, /* pszSound points to a memory file */
			SND_LOOP	=	0x00000008	, /* loop the sound until next sndPlaySound */
			SND_NOSTOP	=	0x00000010	, /* don't stop any currently playing sound */
			SND_NOWAIT	= 0x00002000	, /* don't wait if the driver is busy */
			SND_ALIAS	=	0x00010000	, /* name is a registry alias */
			SND_ALIAS_ID=	0x00110000	, /* alias is a pre d ID */
			SND_FILENAME =	0x00020000	, /* name is file name */	
			SND_RESOURCE =0x00040004	  /* name is resource name or pre d id */	

		}

		/// <summary>
		/// A file name takes precedence over bytes. SND_ASYNC returns at once while SND_MEMORY
		/// playback still reads the pinned m_soundBytes, so keep this Sound referenced until
		/// playback ends.
		/// </summary>
		public void Play()
		{
            if (m_fileName != null)
                WCE_PlaySound(m_fileName, IntPtr.Zero, (int)Flags.SND_ASYNC | (int)Flags.SND_FILENAME);
            else
                WCE_PlaySoundBytes(m_soundBytes, IntPtr.Zero, (int)Flags.SND_ASYNC | (int)Flags.SND_MEMORY);
        }
	}
}
