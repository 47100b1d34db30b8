using System.Windows;

namespace SoundBreak
{
    /// <summary>
    /// The start: opens Window1, which creates LydKontroll and listens for session switches.
    /// </summary>
    public partial class App : Application
    {
    }
}
