/*
 * LoteStock and ItemReceta are field-only data classes; their strings start empty and each holds a
 * Cantidad double.
 */
using System;
using System.IO.Compression;
using System.Windows.Forms;

namespace Calnevex
{
    public class LoteStock { public string Bodega = "", Producto = "", Lote = ""; public DateTime Vence; public double Cantidad; }
    public class ItemReceta { public double Cantidad; public string Producto = "", Nombre = "", Indicacion = ""; }
}
