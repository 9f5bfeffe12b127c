using System.Windows;

namespace JalteNix
{
    public partial class App : Application
    {
    }
}
