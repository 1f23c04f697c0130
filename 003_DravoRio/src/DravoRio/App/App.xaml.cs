using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using DravoRio.App.Models;
using DravoRio.App.Services;
using WinRT;
namespace DravoRio.App;
/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Application
{
    private const string InstanceMutexName = @"Local\DravoRio.App.Instance";
    private const string ActivationEventName = @"Local\DravoRio.App.Activate";
    private Window? window;
    private readonly Mutex instanceMutex;
    private readonly EventWaitHandle activationEvent;
    private readonly bool isPrimaryInstance;
    private DispatcherQueue? dispatcherQueue;
    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
            this.InitializeComponent();
            // Taking ownership at construction means only the first process sees isPrimaryInstance
            // true; the handle is held for the process lifetime.
            instanceMutex = new Mutex(true, InstanceMutexName, out isPrimaryInstance);
            // AutoReset means each signal wakes the listener once, so repeated second launches
            // each raise the window again.
            activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationEventName);
            if (!isPrimaryInstance)
            {
                activationEvent.Set();
            }
    }
    /// <summary>
    /// Invoked when the application is launched.
    /// </summary>
    /// <param name="args">Details about the launch request and process.</param>
    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        // A second process has already signalled the first in the constructor and only needs to
        // quit.
        if (!isPrimaryInstance)
        {
            Exit();
            return;
        }
        dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        var startHidden = Environment
            .GetCommandLineArgs()
            .Any(argument => argument.Equals("--startup", StringComparison.OrdinalIgnoreCase));
        window = new MainWindow(startHidden);
        window.Activate();
        // The window is activated first even when hidden, so it exists before being hidden.
        if (startHidden && window is MainWindow mainWindow)
        {
            mainWindow.HideStartupWindow();
        }
        _ = ListenForActivationRequestsAsync();
    }
    private async Task ListenForActivationRequestsAsync()
    {
        while (true)
        {
            // WaitOne blocks, so it runs on a pool thread to keep the UI thread free.
            await Task.Run(activationEvent.WaitOne);
            if (dispatcherQueue is null)
            {
                continue;
            }
            // Window calls must run on the UI thread captured at launch.
            dispatcherQueue.TryEnqueue(() =>
            {
                if (window is MainWindow mainWindow)
                {
                    mainWindow.ShowFromSecondaryLaunch();
                }
            });
        }
    }
}
