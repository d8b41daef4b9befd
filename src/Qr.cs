using System.Drawing;
using QRCoder;

namespace Calnevex
{
    // Código QR de los documentos (texto de Verificacion.Emitir): la codificación la hace QRCoder.
    public static class Qr
    {
        static QRCodeData Datos(string texto)
        {
            // UTF-8 declarado con ECI: los textos llevan tildes y «·», y sin ECI los lectores
            // adivinan otra codificación.
            using (var g = new QRCodeGenerator())
                return g.CreateQrCode(texto ?? "", QRCodeGenerator.ECCLevel.M, true, false, QRCodeGenerator.EciMode.Utf8);
        }

        /// <summary>Matriz de módulos (true = negro), sin zona quieta: Pdf.DibujarQr pone su margen.</summary>
        public static bool[,] Generar(string texto)
        {
            using (QRCodeData d = Datos(texto))
            {
                // ModuleMatrix de QRCoder trae 4 módulos de zona quieta por lado.
                int q = 4, n = d.ModuleMatrix.Count - 2 * q;
                var m = new bool[n, n];
                for (int f = 0; f < n; f++)
                    for (int c = 0; c < n; c++) m[f, c] = d.ModuleMatrix[f + q][c + q];
                return m;
            }
        }

        /// <summary>Imagen del QR (con su zona quieta) para pegarla en la hoja de Excel.</summary>
        public static Bitmap Imagen(string texto, int pixelesPorModulo)
        {
            // El BMP lo arma QRCoder módulo a módulo; el renderizador de GDI+ ensancha los módulos
            // oscuros un píxel en Mono.
            using (QRCodeData d = Datos(texto))
            using (var q = new BitmapByteQRCode(d))
            using (var ms = new System.IO.MemoryStream(q.GetGraphic(pixelesPorModulo)))
            using (var b = new Bitmap(ms))
                return new Bitmap(b);
        }
    }
}
