using System.Windows;

namespace FenraTia;

public partial class App : Application
{
}
