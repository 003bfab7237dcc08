using System.Windows;

namespace SG_Flash_Updater
{
    public partial class App : Application
    {
    }
}
