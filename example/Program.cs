// The host's part, and no more: loads the machine file into the stand-ins, makes the module's controllers, and reads
// commands, one a line, from standard input (see README).
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Mapa.Mensagens.Mapas.Dados;
using Solribex.Maquina.Cadastro;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.CriacaoGeometria;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Controladores;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.DependencyInversion;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Presentation.View;

// Sets the invariant culture, so the float.Parse and double.Parse calls below, and the numbers
// printed through interpolation, use '.' as the decimal separator on any machine.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
var arquivo = ArquivoMaquina.Ler(args.Length > 0 ? args[0] : "example/maquina.json");
var bus = new Bus();
// The three objects come from the same file and share the one bus.
var (cadastro, eletronica, mapa) = arquivo.Carregar(bus);
cadastro.Escrito += linha => Console.WriteLine("[cadastro] " + linha);
eletronica.Alterado += linha => Console.WriteLine("[placa] " + linha);
mapa.Alterado += layer =>
{
    // Holds the lock on mapa while reading Sensores and Legendas for the printed line; a layer
    // with no legend prints "nenhuma".
    lock (mapa)
        Console.WriteLine($"[mapa] layer {(layer.Resumida ? "resumida" : "completa")} de {mapa.Sensores[layer]}, legenda: {mapa.Legendas.GetValueOrDefault(layer)?.ToString() ?? "nenhuma"}");
};

// The host builds its container from the module's registration, with its own services.
var registro = new LiquidoControladorModeloApresentacaoContainerRegistration();
var navegacao = new NavigationController();
var container = registro.Build(bus, new MessageDialog(), new SynchronizationContext(), navegacao);
// controlador is the one live controller model; atual is the object that voltar, definir, executar
// and mostrar act on, either that controller or the last screen opened.
ModeloControladorPulverizacao? controlador = null;
object? atual = null;
// Only when the screen going back is the one in atual does atual fall back to the controller,
// which may still be null.
navegacao.Voltou += tela =>
{
    Console.WriteLine($"[navegação] voltar de {tela.GetType().Name}");
    if (ReferenceEquals(atual, tela)) atual = controlador;
};

string? linha;
while ((linha = Console.ReadLine()) != null)
{
    var partes = linha.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines whose first word starts with '#' are skipped without echo; only spaces
    // split words, so a tab stays inside a word.
    if (partes.Length == 0 || partes[0].StartsWith('#')) continue;
    Console.WriteLine("> " + linha);
    // Any exception in a command is printed below and the loop goes on with the next line.
    try
    {
        switch (partes[0])
        {
            case "controlador":
                // The previous controller is stopped before a new one replaces it.
                if (controlador is not null) await controlador.Parar();
                // The type comes from the argument or the file's Tipo; Enum.Parse here is
                // case-sensitive and throws on an unknown name.
                controlador = container.Resolve<FabricaControladorLiquido>().Criar(Enum.Parse<IdentidadeTipoControladorPulverizacao>(partes.Length > 1 ? partes[1] : arquivo.Tipo));
                // Reads the device session's configuration before starting with map identity 1.
                await controlador.LerConfiguracao(cadastro.SessaoDoDispositivo);
                await controlador.Iniciar(new IdentidadeMapa(1));
                atual = controlador;
                Console.WriteLine($"{controlador.GetType().Name}: Identidade {controlador.Identidade}, Configurado {controlador.Configurado}");
                break;
            case "tela":
                // Disposes the previous screen when it is disposable, but never the controller,
                // which later commands still use.
                if (atual is IDisposable anterior && atual != controlador) anterior.Dispose();
                atual = await AbrirTela(partes[1], partes.Length > 2 ? partes[2] : arquivo.Tipo);
                break;
            case "voltar":
                // Uses a ComandoVoltar property when the type has one, otherwise a member named
                // TaskComandoVoltar; with nothing open, atual is null and the call throws.
                await Executar(atual!, atual!.GetType().GetProperty("ComandoVoltar") is null ? "TaskComandoVoltar" : "ComandoVoltar", []);
                break;
            case "definir":
                // The value is every word after the path, joined back with single spaces, so runs
                // of spaces collapse to one.
                Definir(atual!, partes[1], string.Join(' ', partes.Skip(2)));
                break;
            case "executar":
                Console.WriteLine("= " + Formatar(await Executar(atual!, partes[1], partes.Skip(2).ToArray())));
                break;
            case "mostrar":
                Mostrar(partes.Length > 1 ? Resolver(atual, partes[1]) : atual);
                break;
            case "gps":
                // Quality defaults to RtkFixo; unlike Converter, this parse is case-sensitive.
                eletronica.DefinirGps(new KilometrePerHour(float.Parse(partes[1])), partes.Length > 2 ? Enum.Parse<QualidadeGps>(partes[2]) : QualidadeGps.RtkFixo);
                break;
            case "esperar":
                await Task.Delay(TimeSpan.FromSeconds(double.Parse(partes[1])));
                break;
            case "sair":
                if (controlador is not null) await controlador.Parar();
                // Waits one Eletronica.Periodo after stopping, so one more periodic tick can run
                // before the program ends.
                await Task.Delay(Solribex.Maquina.Embarcado.Eletronica.Periodo);
                return;
            default:
                Console.WriteLine("comando desconhecido: " + partes[0]);
                break;
        }
    }
    catch (Exception e)
    {
        // Reflective calls and property setters wrap thrown exceptions in
        // TargetInvocationException, so the inner message is the one shown.
        Console.WriteLine($"erro: {(e is TargetInvocationException { InnerException: { } interna } ? interna : e).Message}");
    }
}

// Resolves the screen model from the container, binds its popups to the console and runs it with its input: the
// controller type, or the current controller.
async Task<object> AbrirTela(string nome, string tipo)
{
    // Matches "Foo" to a registered type named Foo or ModeloApresentacaoFoo; Single throws when
    // none or both exist.
    var classe = registro.Registrations.Select(r => r.Tipo).Single(t => t.Name == nome || t.Name == "ModeloApresentacao" + nome);
    var tela = container.Resolve(classe);
    // Writable ICommand properties whose name starts with ShowPopup, in any case, print their
    // parameter.
    foreach (var popup in classe.GetProperties().Where(p => p.Name.StartsWith("ShowPopup", StringComparison.OrdinalIgnoreCase) && p.PropertyType == typeof(ICommand) && p.CanWrite))
        popup.SetValue(tela, new SynchronizedCommand(o => Console.WriteLine($"[popup] {popup.Name} {o}")));
    // EventHandler fields must start with ShowPopup exactly, with that case, and print both
    // strings of the pair.
    foreach (var popup in classe.GetFields().Where(f => f.Name.StartsWith("ShowPopup") && f.FieldType == typeof(EventHandler<(string, string)>)))
        popup.SetValue(tela, new EventHandler<(string, string)>((_, e) => Console.WriteLine($"[popup] {popup.Name} {e.Item1}: {e.Item2}")));
    // Starts at the base type and walks up until ModeloApresentacaoBase<T>; a class without that
    // base runs past object and throws.
    var entrada = classe.BaseType!;
    while (!entrada.IsGenericType || entrada.GetGenericTypeDefinition() != typeof(ModeloApresentacaoBase<>)) entrada = entrada.BaseType!;
    // T decides the input: a controller type is parsed from tipo, and any other T gets the current
    // controller.
    object? valor = entrada.GetGenericArguments()[0] == typeof(IdentidadeTipoControladorPulverizacao)
        ? Enum.Parse<IdentidadeTipoControladorPulverizacao>(tipo)
        : controlador ?? throw new InvalidOperationException("esta tela recebe o controlador: use 'controlador' antes");
    // Run is found on the closed generic base and its Task awaited, so the screen is running
    // before it is returned.
    await (Task)entrada.GetMethod("Run")!.Invoke(tela, [valor])!;
    Console.WriteLine($"{classe.Name} aberta");
    return tela;
}

// For a path such as "Itens.0.Nome": Itens is read, element 0 taken because the value is an IList,
// then Nome read; a null step throws.
static object? Resolver(object? objeto, string caminho)
{
    foreach (var parte in caminho.Split('.'))
    {
        objeto = int.TryParse(parte, out var indice) && objeto is IList lista
            ? lista[indice]
            : Propriedade(objeto!.GetType(), parte).GetValue(objeto);
    }

    return objeto;
}

static PropertyInfo Propriedade(Type tipo, string nome) =>
    tipo.GetProperty(nome, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
    ?? throw new ArgumentException($"{tipo.Name} não tem {nome}");

// Splits at the last dot: "a.b.c" resolves "a.b" and sets c; with no dot, ponto is -1 and the
// whole path names the property.
static void Definir(object objeto, string caminho, string valor)
{
    var ponto = caminho.LastIndexOf('.');
    var dono = ponto < 0 ? objeto : Resolver(objeto, caminho[..ponto])!;
    var propriedade = Propriedade(dono.GetType(), caminho[(ponto + 1)..]);
    propriedade.SetValue(dono, Converter(valor, propriedade.PropertyType));
}

static object? Converter(string valor, Type tipo)
{
    var basico = Nullable.GetUnderlyingType(tipo);
    // "null" gives null only for reference and Nullable types; Nullable<T> is then converted as
    // its T.
    if (valor == "null" && (basico is not null || !tipo.IsValueType)) return null;
    tipo = basico ?? tipo;
    if (tipo == typeof(string)) return valor;
    if (tipo.IsEnum) return Enum.Parse(tipo, valor, true);
    // Any text gives CancellationToken.None.
    if (tipo == typeof(CancellationToken)) return CancellationToken.None;
    // Non-primitive types with a float constructor, or else an int one, are built from the number;
    // "50" gives the type's (50f) constructor.
    var construtor = tipo.GetConstructor([typeof(float)]) ?? tipo.GetConstructor([typeof(int)]);
    if (construtor is not null && !tipo.IsPrimitive)
        return construtor.Invoke([Convert.ChangeType(valor, construtor.GetParameters()[0].ParameterType, CultureInfo.InvariantCulture)]);
    return Convert.ChangeType(valor, tipo, CultureInfo.InvariantCulture);
}

static async Task<object?> Executar(object objeto, string nome, string[] argumentos)
{
    // Only a public property holding an ICommand counts; it gets the first argument as a string
    // and returns null.
    if (objeto.GetType().GetProperty(nome)?.GetValue(objeto) is ICommand comando)
    {
        var parametro = argumentos.Length > 0 ? argumentos[0] : null;
        if (comando is SynchronizedCommand sincronizado) await sincronizado.ExecuteAsync(parametro);
        else comando.Execute(parametro);
        return null;
    }

    var metodo = objeto.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
        .Where(m => m.Name == nome)
        .FirstOrDefault(m => m.GetParameters().Count(p => p.ParameterType != typeof(CancellationToken) && !p.IsOptional) <= argumentos.Length)
        ?? throw new ArgumentException($"{objeto.GetType().Name} não tem {nome}");
    var parametros = metodo.GetParameters();
    var valores = new object?[parametros.Length];
    // CancellationToken parameters take None without using an argument; M(float x,
    // CancellationToken t, int y = 3) with ["2"] gets 2f, None, 3.
    for (int i = 0, a = 0; i < parametros.Length; i++)
    {
        valores[i] = parametros[i].ParameterType == typeof(CancellationToken) ? CancellationToken.None
            : a < argumentos.Length ? Converter(argumentos[a++], parametros[i].ParameterType)
            : parametros[i].DefaultValue;
    }

    var resultado = metodo.Invoke(objeto, valores);
    if (resultado is not Task tarefa) return resultado;
    await tarefa;
    // A Task<T> gives its Result; a plain Task gives null.
    return metodo.ReturnType.IsGenericType ? tarefa.GetType().GetProperty("Result")!.GetValue(tarefa) : null;
}

static string Formatar(object? valor) => valor switch
{
    null => "null",
    float f => f.ToString("0.###", CultureInfo.InvariantCulture),
    double d => d.ToString("0.###", CultureInfo.InvariantCulture),
    string s => s,
    _ when valor.GetType().GetMethod("ToString", Type.EmptyTypes)!.DeclaringType != typeof(object) => valor.ToString()!,
    _ => valor.GetType().Name
};

static void Mostrar(object? valor)
{
    // Strings are enumerable but print whole.
    if (valor is IEnumerable lista and not string)
    {
        var i = 0;
        foreach (var item in lista) Console.WriteLine($"  [{i++}] {Descrever(item)}");
        return;
    }

    Console.WriteLine("  " + Descrever(valor));
}

static string Descrever(object? valor)
{
    if (valor is null || valor is string || valor.GetType().IsPrimitive || valor.GetType().IsEnum
        || valor.GetType().GetMethod("ToString", Type.EmptyTypes)!.DeclaringType != typeof(object))
        return Formatar(valor);
    // Objects without their own ToString print each public non-indexer property as Name = value.
    return string.Join(", ", valor.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.GetIndexParameters().Length == 0)
        .Select(p => $"{p.Name} = {Formatar(p.GetValue(valor))}"));
}
