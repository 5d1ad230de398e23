/*
 * Supplies the fixed pages of the connection guide and records in a file whether the user has
 * already seen it. The pages are static text, and reading or writing the preference swallows I/O
 * and permission errors instead of failing.
 */
namespace Obvirex.Core;

public sealed record ConnectionGuidePage(string Title, string Message, string Note);

public static class ConnectionGuide
{
    /// <summary>
    /// Four pages held in a read-only wrapper over one shared static array, so callers cannot
    /// replace entries.
    /// </summary>
    public static IReadOnlyList<ConnectionGuidePage> Pages { get; } = Array.AsReadOnly(new[]
    {
        new ConnectionGuidePage("Tu conexión, más tranquila.", "Al pulsar Conectar, creamos un camino cifrado entre tu PC y un servidor de Obvirex-i. Desde allí, tu tráfico protegido sale a Internet.", "Esta versión protege la conexión de todo el PC mientras Obvirex-i indica Conexión protegida. Tu PC → Obvirex-i → Internet."),
        new ConnectionGuidePage("Una barrera frente al fraude.", "Revisamos el dominio, es decir, el nombre del sitio, con la información de riesgo de Obvirex-i. Si detectamos peligro, bloqueamos el acceso y generamos una alerta.", "No leemos el contenido de tus páginas HTTPS. Reducimos riesgos, pero ningún sistema puede garantizar que todos los sitios sean seguros."),
        new ConnectionGuidePage("¿Un sitio no carga?", "Puede ser un bloqueo de protección, pero también un problema de la página o de tu conexión. Con la VPN conectada, revisa el sitio en el portal de alertas de Obvirex-i: dns.protect-net.example.", "Esta versión de Windows no tiene un panel de alertas integrado. El portal requiere el código de acceso de tu perfil, no tu licencia. Si no tienes ese acceso, pide ayuda a soporte. Si no hay alerta, prueba otra página o revisa tu Wi-Fi."),
        new ConnectionGuidePage("Tú decides cómo seguir.", "En el portal, lee el motivo de la alerta. Si reconoces el sitio y decides continuar, elige la opción de aceptar el riesgo y confirma. Si la opción está disponible, el permiso dura 5 minutos para ese dominio y tu perfil; después vuelve a aplicarse la evaluación habitual.", "Aceptar el riesgo no convierte al sitio en seguro. Si tienes dudas, no continúes ni ingreses claves, datos personales o de pago. No aceptes un riesgo solo para que una página cargue.")
    });
}

public sealed class ConnectionGuidePreferences
{
    private readonly string path;
    public ConnectionGuidePreferences(string path) => this.path = path;
    /// <summary>
    /// True only when the file holds exactly "1". A missing or unreadable file, or any other
    /// content such as "1" with a trailing newline, counts as not seen.
    /// </summary>
    public bool HasSeen
    {
        get { try { return File.Exists(path) && File.ReadAllText(path) == "1"; }
              catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; } }
    }
    /// <summary>
    /// Creates the parent folder if needed and writes the marker. I/O and permission errors are
    /// ignored, so a failed write only means the guide is shown again.
    /// </summary>
    public void MarkSeen()
    {
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, "1"); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
