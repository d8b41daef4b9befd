using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    // Firma manuscrita escaneada de cada profesional: un PNG por iniciales en CALNEVEX\Firmas, que se
    // estampa sobre su línea de firma (DocFormato) y en el bloque de firma de las fichas de Excel.
    // Al darlo de baja, Bajas mueve el archivo a Archivo\Firmas_bajas y borra FIRMA_IMG_<INICIALES>.
    public static class FirmaEscaneada
    {
        /// <summary>Imagen que Elegir toma sin mostrar el diálogo (pruebas).</summary>
        public static string ImagenPrueba;

        static string Carpeta { get { return Path.Combine(Cfg.CarpetaSistema, "Firmas"); } }
        static string Ini(Persona p) { return (p == null ? "" : p.Iniciales ?? "").Trim().ToUpperInvariant(); }

        /// <summary>El PNG de la firma escaneada de esa persona (por sus iniciales), o null.</summary>
        public static string Archivo(Persona p)
        {
            string ini = Ini(p);
            if (ini == "") return null;
            string f = Path.Combine(Carpeta, Txt.ArchivoSeguro(ini) + ".png");
            return File.Exists(f) ? f : null;
        }

        /// <summary>El profesional de una línea de firma «Dr(a). NOMBRE» (DocFormato.Medico), o null:
        /// las demás líneas (colaborador, testigo, Talento Humano…) no llevan firma escaneada.</summary>
        public static Persona DeLinea(string linea)
        {
            const string PREFIJO = "Dr(a).";
            if (linea == null || !linea.StartsWith(PREFIJO)) return null;
            string n = Txt.Norm(linea.Substring(PREFIJO.Length));
            if (n == "") return null;
            return Cat.Personal.FirstOrDefault(p => Txt.Norm(p.Nombre) == n);
        }

        /// <summary>Pide la imagen de la firma, la guarda como PNG de esa persona y lo registra en
        /// FIRMA_IMG_&lt;INICIALES&gt;.</summary>
        public static void Elegir(IWin32Window owner, Persona p)
        {
            string ini = Ini(p);
            if (ini == "") throw new Exception("La persona no tiene iniciales.");
            if (Bajas.EsInactivo(ini))
                throw new Exception(p.Nombre + " está dado de baja: reactívelo antes de cargar su firma escaneada.");
            string ruta = ImagenPrueba;
            if (ruta == null)
            {
                using (OpenFileDialog ofd = new OpenFileDialog
                {
                    Title = "Firma escaneada de " + p.Nombre,
                    Filter = "Imágenes (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff"
                })
                {
                    if (ofd.ShowDialog(owner) != DialogResult.OK) return;
                    ruta = ofd.FileName;
                }
            }
            string dest = Path.Combine(Carpeta, Txt.ArchivoSeguro(ini) + ".png");
            Directory.CreateDirectory(Carpeta);
            // Se copia a un Bitmap nuevo antes de guardar: así el origen puede ser el mismo archivo.
            using (Image img = Image.FromFile(ruta))
            using (Bitmap bmp = new Bitmap(img))
                bmp.Save(dest, ImageFormat.Png);
            Db.GuardarConfig("FIRMA_IMG_" + ini, dest);
            if (ImagenPrueba == null)
                Tema.Info(owner, "Firma escaneada de " + p.Nombre + " guardada.\n\nSaldrá sobre su línea de firma en los documentos nuevos.");
        }
    }
}
