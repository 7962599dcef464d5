// The kiosk's version: the code reads it from TerminalUI.exe (Point.Version, sent to the server) and runs the
// screensaver only on 7.1.x (ScreenSaverAPI); Directory.Build.props generates no assembly info.
[assembly: System.Reflection.AssemblyVersion("7.1.0.0")]
