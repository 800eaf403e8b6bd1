using System.Windows;

namespace AutoSub;

/// <summary>AutoSub 애플리케이션 - 시작 시 MainWindow 를 엽니다</summary>
public partial class App : Application
{
}
