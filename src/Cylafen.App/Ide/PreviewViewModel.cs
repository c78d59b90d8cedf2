/*
 * Drives a local PHP preview generated from the IDE model: starting generates and launches a
 * server, and stopping, resetting or disposing releases it. The current server, the busy flag and
 * the stale flag are the shared state. Most displayed properties are computed from these, so every
 * transition ends with RaiseState, which republishes them and re-queries the commands. Dispose
 * sets a flag that an in-flight start checks after its await, so a server that arrives late is
 * thrown away instead of kept.
 */
using System.Diagnostics;
using Cylafen.App.Infrastructure;
using Cylafen.App.Services;

namespace Cylafen.App.Ide;

public sealed class PreviewViewModel : ObservableObject, IDisposable
{
    private readonly IdeViewModel _ide;
    private readonly RelayCommand _startCommand;
    private readonly RelayCommand _stopCommand;
    private readonly RelayCommand _browserCommand;
    /// <summary>
    /// Null means no preview; every server-derived label falls back to a placeholder while it is
    /// null.
    /// </summary>
    private PhpPreviewServer? _server;
    private bool _isBusy;
    private bool _isStale;
    /// <summary>
    /// Set only by a successful start and cleared whenever the server is released.
    /// </summary>
    private Uri? _startUrl;
    /// <summary>
    /// Once true, IsRunning reports false and a pending start disposes the server it receives.
    /// </summary>
    private bool _disposed;

    private string _status = "La vista previa no está en marcha.";
    private string _error = "";
    private string _browserError = "";

    public PreviewViewModel(IdeViewModel ide)
    {
        _ide = ide;
        // Start stays enabled while running, because starting again releases the old server first,
        // which is why StartLabel reads "Reiniciar" then.
        _startCommand = new RelayCommand(() => StartAsync(), () => !IsBusy);
        _stopCommand = new RelayCommand(Stop, () => IsRunning);
        _browserCommand = new RelayCommand(OpenBrowser, () => IsRunning);
        StartCommand = _startCommand;
        StopCommand = _stopCommand;
        BrowserCommand = _browserCommand;
        FolderCommand = new RelayCommand(OpenFolder);
    }

    public RelayCommand StartCommand { get; }
    public RelayCommand StopCommand { get; }
    public RelayCommand BrowserCommand { get; }
    public RelayCommand FolderCommand { get; }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Set is used here as reporting whether the value changed, so the state is only
            // republished on a real change.
            if (Set(ref _isBusy, value))
                RaiseState();
        }
    }

    /// <summary>
    /// The property pattern requires a non-null server that itself reports running.
    /// </summary>
    public bool IsRunning => !_disposed && _server is { IsRunning: true };
    public bool IsIdle => !IsBusy && !IsRunning;
    public bool CanOpenBrowser => IsRunning;

    public string StartLabel => IsRunning ? "Reiniciar" : "Generar y ejecutar";
    public string Status { get => _status; private set => Set(ref _status, value); }
    public string Error
    {
        get => _error;
        private set { if (Set(ref _error, value)) Raise(nameof(HasError)); }
    }
    public bool HasError => _error.Length > 0;

    public string BrowserError
    {
        get => _browserError;
        private set { if (Set(ref _browserError, value)) Raise(nameof(HasBrowserError)); }
    }
    public bool HasBrowserError => _browserError.Length > 0;

    /// <summary>The model changed after the preview started; the generated output no longer matches.</summary>
    public bool IsStale { get => _isStale; private set => Set(ref _isStale, value); }

    /// <summary>Only the startup URL. In-app navigation is deliberately not bound from here, so
    /// internal links and the preview's own reloads never move this property.</summary>
    public Uri? StartUrl => _startUrl;

    public string Url => _server?.Url.ToString() ?? "—";
    public string ServerLabel => _server is null ? "Sin servidor" : $"127.0.0.1:{_server.Port}";
    public string Credentials => _server is null ? "" : $"Usuario: {_server.AdminEmail} · Contraseña: {_server.AdminPassword}";
    public string GenerationLabel => _server?.GenerationSummary ?? "";
    public bool HasServerInfo => _server is not null;
    /// <summary>
    /// With no server, the folder is computed from the model, so FolderCommand works before any
    /// start.
    /// </summary>
    public string WorkingDirectory => _server?.Directory ?? PhpPreviewServer.DirectoryFor(_ide.Model);
    public string DatabaseNote => "La vista previa usa una base SQLite desechable que se crea de cero cada vez. No toca tus datos reales.";

    private async Task StartAsync()
    {
        // Starting again while a start is in progress, or after disposal, does nothing.
        if (IsBusy || _disposed)
            return;

        Error = "";
        BrowserError = "";

        // This check runs before the busy flag and before ReleaseServer, so an empty model leaves
        // an already running preview untouched.
        if (_ide.Model.Entities.Count == 0)
        {
            Error = "Crea al menos una entidad antes de generar la vista previa.";
            Status = "No hay nada que previsualizar.";
            RaiseState();
            return;
        }

        IsBusy = true;
        IsStale = false;
        Status = "Generando la aplicación PHP y preparando la base SQLite…";
        // Releasing first turns a start while running into a restart and clears the old StartUrl
        // right away.
        ReleaseServer();

        try
        {
            var server = await PhpPreviewServer.StartAsync(_ide.Model);
            // Dispose may have run during the await; the finally block still clears the busy flag
            // after this return.
            if (_disposed)
            {
                server.Dispose();
                return;
            }

            _server = server;
            // The ticks query value makes each start produce a distinct StartUrl even when the
            // server URL repeats, e.g. the same port chosen twice.
            _startUrl = new Uri($"{server.Url}?_preview={DateTime.UtcNow.Ticks}");
            Status = $"Vista previa en marcha en el puerto {server.Port}.";
        }
        catch (Exception error)
        {
            Error = error.Message;
            Status = "No se pudo iniciar la vista previa.";
        }
        finally
        {
            // Runs on success, on failure and on the disposed early return, so the busy flag is
            // always cleared.
            IsBusy = false;
            Raise(nameof(StartUrl));
            RaiseState();
        }
    }

    /// <summary>Reports a failed navigation inside the preview browser without disturbing it.</summary>
    public void ReportBrowserError(string message) => BrowserError = message;

    public void MarkStale()
    {
        // Only a running preview that is not yet stale changes, so repeated model edits do not
        // rewrite the status.
        if (!IsRunning || IsStale)
            return;

        IsStale = true;
        Status = "El modelo cambió. Reinicia la vista previa para ver los cambios.";
        RaiseState();
    }

    /// <summary>
    /// Identical to Reset except for the status message it leaves.
    /// </summary>
    public void Stop()
    {
        ReleaseServer();
        IsStale = false;
        Error = "";
        BrowserError = "";
        Status = "Vista previa detenida.";
        RaiseState();
    }

    /// <summary>Stops the server and returns to the initial idle state.</summary>
    public void Reset()
    {
        ReleaseServer();
        IsStale = false;
        Error = "";
        BrowserError = "";
        Status = "La vista previa no está en marcha.";
        RaiseState();
    }

    private void ReleaseServer()
    {
        // Clears the server and raises StartUrl and the state, so bindings see the release before
        // any new server exists.
        _server?.Dispose();
        _server = null;
        _startUrl = null;
        Raise(nameof(StartUrl));
        RaiseState();
    }

    private void OpenBrowser()
    {
        if (_server is null)
            return;

        // Shell execution hands the URL to the system's default handler; failures go to Error, not
        // BrowserError.
        try { Process.Start(new ProcessStartInfo(_server.Url.ToString()) { UseShellExecute = true }); }
        catch (Exception error) { Error = "No se pudo abrir el navegador: " + error.Message; }
    }

    private void OpenFolder()
    {
        try { Process.Start(new ProcessStartInfo(WorkingDirectory) { UseShellExecute = true }); }
        catch (Exception error) { Error = "No se pudo abrir la carpeta: " + error.Message; }
    }

    /// <summary>
    /// These properties have no setters and derive from the server and busy flag, so they must be
    /// raised by hand after every change.
    /// </summary>
    private void RaiseState()
    {
        Raise(nameof(IsRunning));
        Raise(nameof(IsIdle));
        Raise(nameof(CanOpenBrowser));
        Raise(nameof(StartLabel));
        Raise(nameof(ServerLabel));
        Raise(nameof(Url));
        Raise(nameof(Credentials));
        Raise(nameof(GenerationLabel));
        Raise(nameof(HasServerInfo));
        Raise(nameof(WorkingDirectory));
        _startCommand.NotifyCanExecuteChanged();
        _stopCommand.NotifyCanExecuteChanged();
        _browserCommand.NotifyCanExecuteChanged();
    }

    public void Dispose()
    {
        // Repeated calls do nothing; no change notifications are raised here.
        if (_disposed)
            return;

        _disposed = true;
        _server?.Dispose();
        _server = null;
        _startUrl = null;
    }
}
