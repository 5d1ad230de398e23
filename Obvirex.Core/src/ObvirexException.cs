/*
 * Carries a short error code and maps each known code to a user-facing Spanish message. Codes
 * cover licensing, device limits, gateway availability, configuration checks, engine integrity and
 * tunnel start and stop failures. Any code outside the list, including a misspelled one, gets the
 * generic "could not complete the operation" message instead of failing.
 */
namespace Obvirex.Core;

public sealed partial class ObvirexException : Exception
{
    /// <summary>
    /// The machine-readable key, for example "configuration_invalid", that callers can branch on
    /// instead of matching message text.
    /// </summary>
    public string Code { get; }
    /// <summary>
    /// Matching is exact and case-sensitive, so "Expired" falls through to the default message.
    /// </summary>
    private static string MessageFor(string code) => code switch
    {
        "license_invalid" => "La licencia no es valida o esta desactivada.",
        "license_not_supported" => "Esta licencia no admite la conexion VPN. Contacta a Obvirex-i.",
        "device_limit" => "La licencia alcanzo el limite de equipos permitido.",
        "profile_limit" => "El servidor VPN alcanzo su capacidad. Contacta a Obvirex-i.",
        "profile_suspended" => "Tu administrador suspendio la conexion de este equipo.",
        "device_not_found" => "El acceso de este PC cambio. Contacta a tu administrador.",
        "device_platform_mismatch" => "La identidad de este equipo corresponde a otra plataforma.",
        "gateway_offline" => "El servicio VPN esta temporalmente fuera de linea.",
        "too_many_requests" => "Espera un minuto antes de volver a intentarlo.",
        "platform_not_available" => "La API todavia no tiene habilitado el cliente Windows.",
        "expired" => "La activacion tardo demasiado. Vuelve a intentarlo.",
        "configuration_invalid" => "La configuracion no corresponde al servicio seguro de Obvirex-i.",
        "gateway_dns" => "No pudimos resolver el servidor VPN. Revisa tu conexion.",
        "tunnel_unverified" => "No pudimos verificar trafico protegido. Se detuvo la VPN.",
        "wireguard_missing" => "El motor integrado de Obvirex-i no esta completo. Reinstala Obvirex-i desde su instalador.",
        "wireguard_signature" => "No pudimos validar la integridad del motor integrado de Obvirex-i.",
        "tunnel_stop_failed" => "Windows no confirmo la desconexion. No se iniciara otro tunel.",
        "tunnel_start_failed" => "Windows no pudo iniciar el tunel VPN.",
        _ => "No pudimos completar la operacion. Revisa tu conexion e intentalo de nuevo."
    };
}
