using System.Windows;
using System.Windows.Threading;

namespace TaldeTra.App;

/// <summary>Starter-programmes skal: hændelses-loggen og fangst af ubehandlede fejl.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        AppLog.Write($"START  TaldeTra starter  ·  {Environment.OSVersion}  ·  {Environment.ProcessorCount} kerner");
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // Runs when the process is already going down. The health line comes after the error, so
        // both reach the file.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            AppLog.Error("Uhåndteret fejl – programmet lukker", args.ExceptionObject as Exception);
            AppLog.Health("ved nedbrud");
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            // Baggrundsopgaver som ingen har set på: fejlen skal stadig i loggen
            AppLog.Error("Fejl i en baggrundsopgave", args.Exception);
            args.SetObserved();                    // appen kører videre – den må bare vide det
        };
        SessionEnding += (_, args) =>
            // Windows vil lukke (lukkede låget / udlogning / slukning): skriv en seddel FØR øksen falder
            AppLog.Write($"WINDOWS  Windows afslutter sessionen ({args.ReasonSessionEnding}) – programmet lukker");
        // The handlers are attached before the base call, so errors raised from Startup handlers
        // are already logged.
        base.OnStartup(e);
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // En fejl i én knap må IKKE vælte hele programmet.
        AppLog.Error("Fejl i brugerfladen (programmet kører videre)", e.Exception);
        // Marking the error handled keeps the dispatcher running. Without it, WPF ends the
        // program.
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppLog.Write("SLUT  TaldeTra lukket normalt");
        base.OnExit(e);
    }
}
