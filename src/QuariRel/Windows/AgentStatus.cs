namespace QuariRel.Windows;

/// <summary>Çalışan Ajanın kullanıcıya gösterilen anlık durumu.</summary>
public sealed class AgentStatus
{
    public Light    Light      { get; set; }
    public string   SelneNo     { get; set; } = string.Empty;
    public string   Device     { get; set; } = string.Empty;   // POS cihazı durumu
    public string   Activity   { get; set; } = string.Empty;   // genel etkinlik
    public string   LastJob    { get; set; } = string.Empty;

    public AgentStatus Copy() => (AgentStatus)MemberwiseClone();
}
