// Stand-in for the ACadSharp library's DWG reader and writer, written from NordaVex's callers.
// Binary DWG would outgrow all its callers: this stand-in keeps the drawing in the same ASCII
// DXF text as DxfWriter/DxfReader, under the .dwg name, so a .dwg saved here opens here. A binary
// DWG made elsewhere is refused with a message saying so.
namespace ACadSharp.IO;

public class DwgWriter : IDisposable
{
    private readonly DxfWriter _dxf;

    public DwgWriter(string path, CadDocument document) => _dxf = new DxfWriter(path, document, false);

    public event NotificationEventHandler? OnNotification
    {
        add => _dxf.OnNotification += value;
        remove => _dxf.OnNotification -= value;
    }

    public void Write() => _dxf.Write();
    public void Dispose() => _dxf.Dispose();
}

public static class DwgReader
{
    public static CadDocument Read(string path, NotificationEventHandler? notification = null)
    {
        using (var arquivo = File.OpenRead(path))
        {
            var inicio = new byte[4];
            if (arquivo.Read(inicio, 0, 4) == 4 && System.Text.Encoding.ASCII.GetString(inicio) == "AC10")
                throw new NotSupportedException("Binary DWG files are out of reach of this ACadSharp stand-in; save the drawing as DXF.");
        }
        return DxfReader.Read(path, notification);
    }
}
