using System.Windows;

namespace VPNTray
{
    public partial class App : Application
    {
    }
}
