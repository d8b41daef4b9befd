namespace Calnevex {
    /// <summary>Datos de un documento leído: registro, número, firma y texto.</summary>
    public class DocQr { public Registro R; public string Numero = ""; public string Firma = ""; public string Texto = ""; }
}
