using System.Windows;

namespace SilverRL;

public partial class App : Application;
