using System.Windows;

namespace Elsewhere.App;

public partial class App : Application
{
    public static void Log(string message, Exception? error) => throw new NotImplementedException();
}
