using System.Windows;

namespace WpfWebApp
{
    public partial class App : Application
    {
    }
}
