/*
 * Implements a pressure-control spray controller that validates and auto-fills its device's
 * position-sensor reference over a message bus, and listens for H-bridge output status events
 * while initialized. ChecarConfiguracao confirms the stored sensor identity resolves to either an
 * ordinary or a precise position sensor. ConfigurarAutomaticamente writes that identity by picking
 * the first sensor the bus returns. ControladorInicializado registers the event handler inside a
 * container, and ControladorFinalizado and Dispose release it.
 */
using System.Threading;
using System.Threading.Tasks;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Mathematics.Model;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Dados;
using Solribex.Maquina.Mensagens;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Controladores
{
	public class ControladorLiquidoIsobus : ModeloControladorPulverizacao, System.IDisposable
    {
		/// <summary>
		/// Holds the handler registration made in ControladorInicializado; it stays null until the
		/// first initialization.
		/// </summary>
		private DisposableContainer disposable;

		public ControladorLiquidoIsobus(Bus bus, SynchronizationContext synchronizationContext)
			: base(bus, synchronizationContext)
		{
			// Fixes this controller's type identity to the ISOBUS pressure-control variant, looked
			// up through the service at construction.
			IdentidadeTipoControlador = ServicoTipoControladorPulverizacao.TipoControlador(IdentidadeTipoControladorPulverizacao.ControlePressaoIsobus);
		}

		public override async Task<bool> ChecarConfiguracao(CancellationToken cancellationToken)
		{
			if (DispositivoControlando == null)
				return false;

			// A device with no position-sensor identity is reported as unconfigured before any bus
			// query is made.
			if (DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente == null)
				return false;

			// The identity is first looked up as an ordinary position sensor; only if that yields
			// no value is it retried as a precise sensor, so either kind passes the check.
			var resultObterSensorPosicao = await Bus.Send(new ObterSensorPosicao(Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente, true, true), cancellationToken);
			if (!resultObterSensorPosicao.TryGetValue(out SensorPosicao sensorPosicao, out AvisosSensorPosicao avisosObterSensorPosicao))
			{
				var resultObterSensorPosicaoPreciso = await Bus.Send(new ObterSensorPosicaoPreciso(Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente, true, true), cancellationToken).NoSync();
				if (!resultObterSensorPosicaoPreciso.TryGetValue(out SensorPosicaoPreciso sensorPosicaoPreciso , out AvisosSensorPosicaoPreciso avisosObterSensorPosicaoPreciso))
					return false;
			}

			// When Mock is set the check succeeds without requiring ComponenteTeorico1 to have an
			// identity.
			if (Mock)
				return true;

            if (DispositivoControlando.ComponenteTeorico1.IdentidadeComponente == null)
                return false;

            return true;
		}

		public override async Task<bool> ConfigurarAutomaticamente(CancellationToken cancellationToken)
		{
			if (DispositivoControlando == null)
				return false;

			// The microcontroller is resolved from the device's electronic identity and narrows
			// the ordinary sensor query; the precise-sensor fallback below is sent without it.
			var identidadeMicrocontrolador = await ServicoSessaoDeTrabalho.ObterMicrocontrolador(Bus, Solicitante, DispositivoControlando.IdentidadeEletronica, cancellationToken);
			var resultObterTodosSensoresPosicao = await Bus.Send(new ObterTodosSensoresPosicao(Solicitante, identidadeMicrocontrolador), cancellationToken);
			// An empty array counts as failure just like a missing value, so a microcontroller
			// with no ordinary sensors falls through to the precise-sensor list.
			if (!resultObterTodosSensoresPosicao.TryGetValue(out SensorPosicao[] todosSensoresPosicao, out AvisosSensorPosicao avisosTodosSensores) || todosSensoresPosicao.Length == 0)
			{
				var resultObterTodosSensoresPosicaoPreciso = await Bus.Send(new ObterTodosSensoresPosicaoPreciso(Solicitante), cancellationToken);
				if(!resultObterTodosSensoresPosicaoPreciso.TryGetValue(out SensorPosicaoPreciso[] todosSensoresPosicaoPreciso, out AvisosSensorPosicaoPreciso avisosTodosSensoresPreciso) || todosSensoresPosicaoPreciso.Length == 0)
				{
					return false;
				}
				// The first precise sensor is taken and any others are ignored, overwriting
				// whatever identity was stored before.
				DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente = todosSensoresPosicaoPreciso[0].Identidade;
			}
			else
			{
				// Likewise the first ordinary sensor wins when one or more are returned.
				DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente = todosSensoresPosicao[0].Identidade;
			}

			if (Mock)
				return true;

			return true;
		}

		protected override void Dispose(bool disposing)
		{
			// Null-conditional because disposal can happen before any initialization created the
			// container.
			disposable?.Dispose();

			base.Dispose(disposing);
		}

		protected override async Task ControladorInicializado(CancellationToken cancellationToken)
		{
			await base.ControladorInicializado(cancellationToken);

			// Releasing the previous container first keeps a repeated initialization from leaving
			// an earlier handler registered alongside the new one.
			disposable?.Dispose();
			disposable = new DisposableContainer();

			// The registration is added to the container so that disposing the container releases
			// it.
			disposable.Add(Bus.RegisterEventHandler<StatusSaidaPonteHAlterado>(EventoEletronica));
		}

		protected override async Task ControladorFinalizado(CancellationToken cancellationToken)
		{
			await base.ControladorFinalizado(cancellationToken);

			disposable?.Dispose();
		}

		protected override Task Controlando()
		{
			return base.Controlando();
		}

		private Task EventoEletronica(StatusSaidaPonteHAlterado notification, CancellationToken cancellationToken)
		{
			// Events that arrive while no device is assigned are ignored.
			if (DispositivoControlando == null)
				return Task.CompletedTask;

			for(var i = 0; i < DispositivoControlando.Secoes.Count; i++)
			{
			}

			return Task.CompletedTask;
		}
	}
}
