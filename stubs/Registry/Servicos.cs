// Stand-in for the registry's application services (Solribex.Maquina.Cadastro.ServicoAplicacao): they check, read
// and configure the components that fill a device's slots, find a device's microcontroller and record alarms,
// all through the bus.
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido.Dados;

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.SessoesDeTrabalho
{
    public sealed record ObterMicrocontrolador(IdentidadeDispositivo Solicitante, IdentidadeEletronica Eletronica) : IRequest<IdentidadeMicrocontrolador>;

    public static class ServicoSessaoDeTrabalho
    {
        public static Task<IdentidadeMicrocontrolador> ObterMicrocontrolador(Bus bus, IdentidadeDispositivo solicitante, IdentidadeEletronica eletronica,
            CancellationToken cancellationToken = default) =>
            bus.Send(new ObterMicrocontrolador(solicitante, eletronica), cancellationToken);
    }
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.ApontamentosAlarmeResumido
{
    public sealed record CadastrarApontamentoAlarmeResumido(IdentidadeDispositivo Solicitante, ApontamentoAlarmeResumido Apontamento) : IRequest<bool>;

    public sealed record DescadastrarApontamentoAlarmeResumido(IdentidadeDispositivo Solicitante, ApontamentoAlarmeResumido Apontamento) : IRequest<bool>;

    public static class ServicoApontamentoAlarmeResumido
    {
        public static Task<bool> Cadastrar(Bus bus, IdentidadeDispositivo solicitante, ApontamentoAlarmeResumido apontamento) =>
            bus.Send(new CadastrarApontamentoAlarmeResumido(solicitante, apontamento));

        public static Task<bool> Descadastrar(Bus bus, IdentidadeDispositivo solicitante, ApontamentoAlarmeResumido apontamento) =>
            bus.Send(new DescadastrarApontamentoAlarmeResumido(solicitante, apontamento));
    }
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioEmbarcado.Componentes
{
    internal static class Slots
    {
        /// <summary>What each slot holds, in order, or null when any slot holds nothing.</summary>
        public static async Task<T[]?> Todos<T>(ComponenteTeorico[] componentes, Func<ComponenteTeorico, Task<T?>> obter) where T : class
        {
            var itens = new T[componentes.Length];
            for (var i = 0; i < componentes.Length; i++)
                if ((itens[i] = (await obter(componentes[i]).ConfigureAwait(false))!) is null) return null;
            return itens;
        }
    }

    public static class ServicoComponenteSensorPosicao
    {
        /// <summary>True when the slot names a position sensor, standard or precise, that the boards know.</summary>
        public static async Task<bool> ChecarComPreciso(Bus bus, IdentidadeDispositivo solicitante, ComponenteTeorico componente, CancellationToken cancellationToken)
        {
            if (componente.IdentidadeComponente is null) return false;
            return (await bus.Send(new ObterSensorPosicao(solicitante, componente.IdentidadeComponente, true, true), cancellationToken).ConfigureAwait(false)).HasValue
                || (await bus.Send(new ObterSensorPosicaoPreciso(solicitante, componente.IdentidadeComponente, true, true), cancellationToken).ConfigureAwait(false)).HasValue;
        }

        /// <summary>A position sensor needs no configuration of its own: it only has to answer.</summary>
        public static Task<bool> ConfigurarComPreciso(Bus bus, IdentidadeDispositivo solicitante, ComponenteTeorico componente, CancellationToken cancellationToken) =>
            ChecarComPreciso(bus, solicitante, componente, cancellationToken);

        /// <summary>Fills the slot with the first standard sensor of the microcontroller, else the first precise one.</summary>
        public static async Task<bool> ConfigurarTeoricoComPreciso(Bus bus, IdentidadeDispositivo solicitante, IdentidadeMicrocontrolador microcontrolador,
            ComponenteTeorico componente, CancellationToken cancellationToken)
        {
            if ((await bus.Send(new ObterTodosSensoresPosicao(solicitante, microcontrolador), cancellationToken).ConfigureAwait(false)).TryGetValue(out var sensores, out _) && sensores.Length > 0)
                componente.IdentidadeComponente = sensores[0].Identidade;
            else if ((await bus.Send(new ObterTodosSensoresPosicaoPreciso(solicitante, null), cancellationToken).ConfigureAwait(false)).TryGetValue(out var precisos, out _) && precisos.Length > 0)
                componente.IdentidadeComponente = precisos[0].Identidade;
            else
                return false;
            return true;
        }
    }

    public static class ServicoComponenteControladorFluxoIncremental
    {
        public static async Task<bool> Checar(Bus bus, IdentidadeDispositivo solicitante, ComponenteTeorico componente, CancellationToken cancellationToken) =>
            await Obter(bus, solicitante, componente, cancellationToken).ConfigureAwait(false) is not null;

        public static async Task<ControladorFluxoIncremental?> Obter(Bus bus, IdentidadeDispositivo solicitante, ComponenteTeorico componente, CancellationToken cancellationToken) =>
            componente.IdentidadeComponente is null ? null
                : (await bus.Send(new ObterControladorFluxoIncremental(solicitante, componente.IdentidadeComponente, true, true), cancellationToken).ConfigureAwait(false)).TryGetValue(out var valor, out _) ? valor : null;

        public static async Task<ControladorFluxoIncrementalTeorico?> ObterTeorico(Bus bus, IdentidadeDispositivo solicitante, ComponenteTeorico componente, CancellationToken cancellationToken) =>
            componente.IdentidadeComponente is null ? null
                : (await bus.Send(new ObterControladorFluxoIncrementalTeorico(solicitante, componente.Identidade), cancellationToken).ConfigureAwait(false)).TryGetValue(out var valor, out _) ? valor : null;

        /// <summary>Fills each slot with the next controller the enumerator offers that the filter accepts.</summary>
        public static void ConfigurarTeorico(IEnumerator<ControladorFluxoIncremental> controladores, IEnumerable<ComponenteTeorico> componentes,
            Func<ControladorFluxoIncremental, bool>? filtro)
        {
            foreach (var componente in componentes)
            {
                while (controladores.MoveNext())
                {
                    if (filtro?.Invoke(controladores.Current) == false) continue;
                    componente.IdentidadeComponente = controladores.Current.Identidade;
                    break;
                }
            }
        }

        /// <summary>Sends each stored configuration to its controller; true when every board accepted it.</summary>
        public static async Task<bool> Configurar(Bus bus, IdentidadeDispositivo solicitante, ControladorFluxoIncrementalTeorico[] teoricos,
            ControladorFluxoIncremental[] controladores, CancellationToken cancellationToken)
        {
            var ok = teoricos.Length == controladores.Length;
            for (var i = 0; ok && i < teoricos.Length; i++)
            {
                ok = await bus.Send(new ConfigurarControladorFluxoIncremental(solicitante, controladores[i].Identidade, teoricos[i].Configuracao), cancellationToken).ConfigureAwait(false)
                     == AvisosControladorFluxoIncremental.Nenhum;
                if (ok) controladores[i].Configuracao = teoricos[i].Configuracao.Clone();
            }

            return ok;
        }
    }

    public static class ServicoComponenteSaidaPonteH
    {
        public static async Task<bool> Checar(Bus bus, IdentidadeDispositivo solicitante, ComponenteTeorico componente, CancellationToken cancellationToken) =>
            await Obter(bus, solicitante, componente, cancellationToken).ConfigureAwait(false) is not null;

        public static async Task<bool> Checar(Bus bus, IdentidadeDispositivo solicitante, IEnumerable<ComponenteTeorico> componentes, CancellationToken cancellationToken) =>
            await Obter(bus, solicitante, componentes.ToArray(), cancellationToken).ConfigureAwait(false) is not null;

        public static async Task<SaidaPonteH?> Obter(Bus bus, IdentidadeDispositivo solicitante, ComponenteTeorico componente, CancellationToken cancellationToken) =>
            componente.IdentidadeComponente is null ? null
                : (await bus.Send(new ObterSaidaPonteH(solicitante, componente.IdentidadeComponente, true, true), cancellationToken).ConfigureAwait(false)).TryGetValue(out var valor, out _) ? valor : null;

        /// <summary>Every slot's output, or null when any slot has none.</summary>
        public static async Task<SaidaPonteH[]?> Obter(Bus bus, IdentidadeDispositivo solicitante, ComponenteTeorico[] componentes, CancellationToken cancellationToken)
        {
            return await Slots.Todos(componentes, c => Obter(bus, solicitante, c, cancellationToken)).ConfigureAwait(false);
        }

        public static async Task<SaidaPonteHTeorica?> ObterTeorico(Bus bus, IdentidadeDispositivo solicitante, ComponenteTeorico componente, CancellationToken cancellationToken) =>
            componente.IdentidadeComponente is null ? null : await bus.Send(new ObterSaidaPonteHTeorica(solicitante, componente.Identidade), cancellationToken).ConfigureAwait(false);

        public static async Task<SaidaPonteHTeorica[]?> ObterTeorico(Bus bus, IdentidadeDispositivo solicitante, ComponenteTeorico[] componentes, CancellationToken cancellationToken)
        {
            return await Slots.Todos(componentes, c => ObterTeorico(bus, solicitante, c, cancellationToken)).ConfigureAwait(false);
        }

        public static async Task<bool> Configurar(Bus bus, IdentidadeDispositivo solicitante, SaidaPonteHTeorica[] teoricas, SaidaPonteH[] saidas, CancellationToken cancellationToken)
        {
            var ok = teoricas.Length == saidas.Length;
            for (var i = 0; ok && i < teoricas.Length; i++)
            {
                ok = teoricas[i].ConfiguracaoSaidaPonteH is { } configuracao
                     && await bus.Send(new ConfigurarSaidaPonteH(solicitante, saidas[i].Identidade, configuracao), cancellationToken).ConfigureAwait(false) == AvisosSaidaPonteH.Nenhum;
                if (ok) saidas[i].Configuracao = teoricas[i].ConfiguracaoSaidaPonteH;
            }

            return ok;
        }
    }

    public static class ServicoComponenteSaidaTransistor
    {
        public static async Task<bool> Checar(Bus bus, IdentidadeDispositivo solicitante, IEnumerable<ComponenteTeorico> componentes, CancellationToken cancellationToken) =>
            await Obter(bus, solicitante, componentes.ToArray(), cancellationToken).ConfigureAwait(false) is not null;

        /// <summary>Every slot's output, or null when any slot has none.</summary>
        public static async Task<SaidaTransistor[]?> Obter(Bus bus, IdentidadeDispositivo solicitante, ComponenteTeorico[] componentes, CancellationToken cancellationToken)
        {
            return await Slots.Todos(componentes, async c => c.IdentidadeComponente is null ? null
                : (await bus.Send(new ObterSaidaTransistor(solicitante, c.IdentidadeComponente, true, true), cancellationToken).ConfigureAwait(false)).TryGetValue(out var saida, out _) ? saida : null).ConfigureAwait(false);
        }

        public static async Task<SaidaTransistorTeorica[]?> ObterTeorico(Bus bus, IdentidadeDispositivo solicitante, ComponenteTeorico[] componentes, CancellationToken cancellationToken)
        {
            return await Slots.Todos(componentes, async c => c.IdentidadeComponente is null ? null
                : await bus.Send(new ObterSaidaTransistorTeorica(solicitante, c.Identidade), cancellationToken).ConfigureAwait(false)).ConfigureAwait(false);
        }

        public static async Task<bool> Configurar(Bus bus, IdentidadeDispositivo solicitante, SaidaTransistorTeorica[] teoricas, SaidaTransistor[] saidas, CancellationToken cancellationToken)
        {
            var ok = teoricas.Length == saidas.Length;
            for (var i = 0; ok && i < teoricas.Length; i++)
            {
                ok = teoricas[i].ConfiguracaoTransistor is { } configuracao
                     && await bus.Send(new ConfigurarSaidaTransistor(solicitante, saidas[i].Identidade, configuracao), cancellationToken).ConfigureAwait(false) == AvisosSaidaTransistor.Nenhum;
                if (ok) saidas[i].Configuracao = teoricas[i].ConfiguracaoTransistor;
            }

            return ok;
        }
    }
}
