using System.Windows;

namespace NorvoNia.IrcClient;

public partial class App : Application
{
}
