/*
 * Main window that owns one LydKontroll and passes Windows session switch events to it, muting on
 * lock or console disconnect and unmuting on unlock or console connect.
 */
using Microsoft.Win32;
using System.Windows;

namespace SoundBreak
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        LydKontroll _lydKontroll = new LydKontroll();

        public Window1()
        {
            InitializeComponent();

            // The handler is attached to a static event for the life of the window.
            SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
        }

        void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // All other switch reasons are ignored.
            switch (e.Reason)
            {
                // ved lock / shut down
                case SessionSwitchReason.ConsoleDisconnect:
                case SessionSwitchReason.SessionLock:
                    _lydKontroll.MuteAlle();
                    break;
                // ved unlock
                case SessionSwitchReason.ConsoleConnect:
                case SessionSwitchReason.SessionUnlock:
                    _lydKontroll.UnmuteAlle();
                    break;
            }
        }
    }
}
