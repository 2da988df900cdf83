// Stand-in for the host's presentation framework (Solribex.Presentation): the screen-model base, commands, the
// dialog and navigation services the host hands to screens, and the presenter types of its use cases.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;

namespace Solribex.Presentation.View
{
    public enum EventLevel { Verbose, Info, Warning, Error, DANGER }

    public enum MessageDialogResult { OK, Yes, No, Cancel, Memorize, Ok = OK }

    public enum SynchronizationBehavior { Synchronous, Asynchronous }

    /// <summary>The host's dialog: it writes each message to its output, and reads the answer to a question from its input.</summary>
    public class MessageDialog(TextWriter saida, TextReader entrada)
    {
        public MessageDialog() : this(Console.Out, Console.In)
        {
        }

        public Task<MessageDialogResult> ShowAsync(string content) => Mostrar(content, null, EventLevel.Info);

        /// <summary>The second text names the asset the host shows above the message, here written as its heading.</summary>
        public Task<MessageDialogResult> ShowAsync(string content, string? assetFileName, EventLevel level) => Mostrar(content, assetFileName, level);

        public Task<MessageDialogResult> ShowAsync(string content, string title, EventLevel level, MessageDialogResult buttons) => Mostrar(content, title, level);

        /// <summary>Yes for an answer that starts with s or y, else No.</summary>
        public async Task<MessageDialogResult> ShowQuestionAsync(string content, string title, MessageDialogResult options)
        {
            await Mostrar(content + " (s/n)", title, EventLevel.Info).ConfigureAwait(false);
            var resposta = (await entrada.ReadLineAsync().ConfigureAwait(false))?.Trim().ToLowerInvariant();
            saida.WriteLine($"[diálogo] resposta: {resposta}");
            return resposta is { Length: > 0 } && (resposta[0] == 's' || resposta[0] == 'y') ? MessageDialogResult.Yes : MessageDialogResult.No;
        }

        private Task<MessageDialogResult> Mostrar(string content, string? title, EventLevel level)
        {
            lock (saida)
                saida.WriteLine($"[diálogo {level}] {(title is null ? "" : title + ": ")}{content}");
            return Task.FromResult(MessageDialogResult.OK);
        }
    }

    /// <summary>The host's navigation: it is asked to go back from a screen.</summary>
    public class NavigationController
    {
        public event Action<object>? Voltou;

        public Task GoBack(object tela)
        {
            Voltou?.Invoke(tela);
            return Task.CompletedTask;
        }
    }

    /// <summary>A command over an action or a task, with or without a parameter. Synchronous runs wait for the
    /// run before them; asynchronous ones do not.</summary>
    public sealed class SynchronizedCommand : ICommand
    {
        private readonly Func<object?, Task> executar;
        private readonly SemaphoreSlim fila = new(1, 1);
        private readonly SynchronizationBehavior comportamento;

        public SynchronizedCommand(Action acao, SynchronizationBehavior comportamento = SynchronizationBehavior.Synchronous)
            : this(_ => { acao(); return Task.CompletedTask; }, comportamento)
        {
        }

        public SynchronizedCommand(Action<object?> acao, SynchronizationBehavior comportamento = SynchronizationBehavior.Synchronous)
            : this(o => { acao(o); return Task.CompletedTask; }, comportamento)
        {
        }

        public SynchronizedCommand(Func<Task> tarefa, SynchronizationBehavior comportamento = SynchronizationBehavior.Synchronous)
            : this(_ => tarefa(), comportamento)
        {
        }

        public SynchronizedCommand(Func<object?, Task> tarefa, SynchronizationBehavior comportamento = SynchronizationBehavior.Synchronous)
        {
            executar = tarefa;
            this.comportamento = comportamento;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => ExecuteAsync(parameter).Forget();

        public async Task ExecuteAsync(object? parameter)
        {
            if (comportamento == SynchronizationBehavior.Asynchronous)
            {
                await executar(parameter).ConfigureAwait(false);
                return;
            }

            await fila.WaitAsync().ConfigureAwait(false);
            try
            {
                await executar(parameter).ConfigureAwait(false);
            }
            finally
            {
                fila.Release();
            }
        }
    }

    /// <summary>A screen model: the host runs it with its input, and finishes it when it closes.</summary>
    public abstract class ModeloApresentacaoBase<TEntrada> : INotifyPropertyChanged, IDisposable
    {
        protected ModeloApresentacaoBase(Bus bus, MessageDialog messageDialog, SynchronizationContext synchronizationContext,
            NavigationController navigationController)
        {
            Bus = bus;
            MessageDialog = messageDialog;
            SynchronizationContext = synchronizationContext;
            NavigationController = navigationController;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected Bus Bus { get; }

        protected MessageDialog MessageDialog { get; }

        protected SynchronizationContext SynchronizationContext { get; }

        protected NavigationController NavigationController { get; }

        public Task Run(TEntrada input) => OnRunStarting(input);

        /// <summary>Closes the screen: it finishes and is disposed.</summary>
        public async Task Finish()
        {
            await OnRunFinishing().ConfigureAwait(false);
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual Task OnRunStarting(TEntrada input) => Task.CompletedTask;

        protected virtual Task OnRunFinishing() => Task.CompletedTask;

        /// <summary>Finishes the screen and asks the navigation to go back.</summary>
        protected virtual async Task TaskComandoVoltar()
        {
            await Finish().ConfigureAwait(false);
            await NavigationController.GoBack(this).ConfigureAwait(false);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>Makes a T each time it is asked.</summary>
    public sealed class Factory<T>(Func<T> criar)
    {
        public T Create() => criar();
    }
}

namespace Solribex.Presentation.View.UseCase
{
    /// <summary>A use case's presenter: the screen model it runs, with its input and output types.</summary>
    public class PresenterBase<TModelo, TEntrada, TSaida>(TModelo modelo)
    {
        public TModelo Modelo { get; } = modelo;
    }

    public readonly struct Void;
}
