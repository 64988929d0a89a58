/*
 * Shows a modal preview of one file given as an https address or an existing local path, and lets
 * the user save its raw bytes. ShowPreview checks the address and opens the window. On load, the
 * bytes are read once through ReadBytesAsync and kept in _bytes, which the save button reuses. The
 * content is then routed by its leading bytes or its extension: PDFs get a button that opens a
 * separate viewer, images are decoded inline, Office files are reduced to plain text by OfficeText
 * on a worker thread, and text files are shown as UTF-8.
 */
using SolleDex.Services;
using Microsoft.Win32;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Windows;
namespace SolleDex.Views.Dialogs;
public partial class RpmFilePreviewWindow : Window
{
    /// <summary>
    /// _bytes stays null until the download finishes, and Save_Click relies on that to do nothing
    /// before then.
    /// </summary>
    readonly Uri _url; readonly string _name; byte[]? _bytes;
    private RpmFilePreviewWindow(string name, Uri url){InitializeComponent();_name=Path.GetFileName(name);_url=url;FileTitle.Text=_name;Title=_name;Loaded+=OnLoaded;}
    public static void ShowPreview(string fileName,string signedUrl,Window?owner=null){
        // A rooted path to an existing file is first turned into a file URI, so the check below
        // accepts it.
        if(Path.IsPathRooted(signedUrl)&&File.Exists(signedUrl))signedUrl=new Uri(Path.GetFullPath(signedUrl)).AbsoluteUri;
        // Only https addresses, or file URIs that point at an existing file, pass; anything else,
        // including plain http, throws before any window is created.
        if(!Uri.TryCreate(signedUrl,UriKind.Absolute,out var url)||(url.Scheme!="https"&&!(url.IsFile&&File.Exists(url.LocalPath))))throw new InvalidOperationException("Alamat berkas tidak valid.");
        // A blank name falls back to a default title, and the owner falls back to the
        // application's main window; ShowDialog blocks until the preview closes.
        new RpmFilePreviewWindow(string.IsNullOrWhiteSpace(fileName)?"Berkas RPM":fileName,url){Owner=owner??Application.Current?.MainWindow}.ShowDialog();
    }
    async void OnLoaded(object sender,RoutedEventArgs args){
        // Because this is async void, every failure is caught below and shown in the status text.
        // Saving is enabled as soon as the bytes arrive, before any format-specific rendering can
        // fail.
        try{StatusText.Text="Mengunduh berkas…";_bytes=await ReadBytesAsync(_url);SaveButton.IsEnabled=true;var extension=Path.GetExtension(_name).ToLowerInvariant();
            // PDF is detected by its signature bytes before the extension is looked at, so a PDF
            // with another extension still opens in the PDF viewer.
            if(_bytes.Length>=5&&Encoding.ASCII.GetString(_bytes,0,5)=="%PDF-"){StatusText.Text="PDF siap dilihat dan dicetak.";PreviewHost.Content=NativeUi.Button("Lihat / cetak PDF",()=>{new NativePdfWindow(_bytes,_name){Owner=this}.ShowDialog();return Task.CompletedTask;},true);return;}
            // OnLoad caching decodes the whole image during EndInit, so the memory stream can be
            // disposed when this block ends; Freeze then makes the bitmap read-only.
            if(extension is ".png" or ".jpg" or ".jpeg" or ".bmp"){using var stream=new MemoryStream(_bytes);var bitmap=new System.Windows.Media.Imaging.BitmapImage();bitmap.BeginInit();bitmap.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;bitmap.StreamSource=stream;bitmap.DecodePixelWidth=1800;bitmap.EndInit();bitmap.Freeze();PreviewHost.Content=new System.Windows.Controls.ScrollViewer{Content=new System.Windows.Controls.Image{Source=bitmap,Stretch=System.Windows.Media.Stretch.Uniform},VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto};StatusText.Text="Pratinjau gambar.";return;}
            string preview;
            // Unzipping and XML parsing run through Task.Run so that a large document does not
            // block the UI thread.
            if(extension is ".docx" or ".xlsx" or ".pptx"){preview=await Task.Run(()=>OfficeText(_bytes,extension));StatusText.Text="Pratinjau isi dokumen. Simpan berkas untuk membuka tata letak lengkap di aplikasi dokumen Anda.";}
            else if(extension is ".txt" or ".csv"){preview=Encoding.UTF8.GetString(_bytes);StatusText.Text="Pratinjau teks.";}
            else{preview="Simpan berkas ini, kemudian buka melalui aplikasi dokumen yang terpasang di komputer.";StatusText.Text="Berkas siap disimpan.";}
            PreviewHost.Content=new System.Windows.Controls.TextBox{Text=preview,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto,Padding=new Thickness(16),FontSize=15};
        }catch(Exception ex){StatusText.Text="Berkas belum dapat dibuka: "+ex.Message;}
    }
    internal static async Task<byte[]> ReadBytesAsync(Uri url){
        // The limit is 80 × 1024 × 1024 = 83,886,080 bytes; a local file is checked by its size
        // before it is read.
        if(url.IsFile){if(new FileInfo(url.LocalPath).Length>80*1024*1024)throw new InvalidOperationException("Berkas maksimal 80 MB untuk pratinjau.");return await File.ReadAllBytesAsync(url.LocalPath);}
        // ResponseHeadersRead returns once the headers arrive, so the size can be checked before
        // the body is downloaded.
        using var client=new HttpClient{Timeout=TimeSpan.FromSeconds(120)};using var response=await client.GetAsync(url,HttpCompletionOption.ResponseHeadersRead);response.EnsureSuccessStatusCode();
        // When the server sends no Content-Length, this comparison is false, and the loop below
        // enforces the limit instead.
        if(response.Content.Headers.ContentLength>80*1024*1024)throw new InvalidOperationException("Berkas maksimal 80 MB untuk pratinjau.");
        using var input=await response.Content.ReadAsStreamAsync();using var buffer=new MemoryStream();var chunk=new byte[64*1024];int read;
        // The running total is checked before each 64 KB chunk is written, so a body longer than
        // its declared length still stops at the limit.
        while((read=await input.ReadAsync(chunk))>0){if(buffer.Length+read>80*1024*1024)throw new InvalidOperationException("Berkas terlalu besar untuk pratinjau.");await buffer.WriteAsync(chunk.AsMemory(0,read));}
        return buffer.ToArray();
    }
    internal static string OfficeText(byte[] data,string extension){
        using var archive=new ZipArchive(new MemoryStream(data),ZipArchiveMode.Read);var text=new StringBuilder();long total=0;
        // Sorting by name puts xl/sharedStrings.xml before any xl/worksheets entry, so the shared
        // string table is filled before a sheet looks up indices in it.
        var entries=archive.Entries.Where(e=>extension==".docx"?e.FullName=="word/document.xml":extension==".pptx"?System.Text.RegularExpressions.Regex.IsMatch(e.FullName,@"^ppt/slides/slide\d+\.xml$"):e.FullName=="xl/sharedStrings.xml"||System.Text.RegularExpressions.Regex.IsMatch(e.FullName,@"^xl/worksheets/sheet\d+\.xml$")).OrderBy(e=>e.FullName).ToList();
        var strings=new List<string>();
        // The declared uncompressed sizes of the selected entries are summed and capped at 20 MB
        // before each entry is opened, and the XML reader refuses DTDs and external resolution.
        foreach(var entry in entries){total+=entry.Length;if(total>20L*1024*1024)throw new InvalidOperationException("Isi dokumen terlalu besar untuk pratinjau.");using var source=entry.Open();var settings=new System.Xml.XmlReaderSettings{DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=20L*1024*1024};using var reader=System.Xml.XmlReader.Create(source,settings);var document=System.Xml.Linq.XDocument.Load(reader);
            if(entry.FullName=="xl/sharedStrings.xml"){strings=document.Descendants().Where(e=>e.Name.LocalName=="si").Select(si=>string.Concat(si.Descendants().Where(e=>e.Name.LocalName=="t").Select(e=>e.Value))).ToList();continue;}
            // Each slide or sheet is preceded by a heading line such as slide1 or sheet2, while
            // the single Word body gets an empty line.
            text.AppendLine(entry.FullName=="word/document.xml"?"": Path.GetFileNameWithoutExtension(entry.FullName));
            // Cells in a row are joined with a padded bar. A cell with t="s" holds an index into
            // the shared strings, so raw "3" shows strings[3]; a non-numeric or out-of-range
            // index, or any other cell type, shows the raw value.
            if(extension==".xlsx")foreach(var row in document.Descendants().Where(e=>e.Name.LocalName=="row"))text.AppendLine(string.Join("    |    ",row.Elements().Where(e=>e.Name.LocalName=="c").Select(cell=>{string raw=cell.Descendants().FirstOrDefault(e=>e.Name.LocalName is "v" or "t")?.Value??"";return (string?)cell.Attribute("t")=="s"&&int.TryParse(raw,out int i)&&i>=0&&i<strings.Count?strings[i]:raw;})));
            else foreach(var paragraph in document.Descendants().Where(e=>e.Name.LocalName=="p"))text.AppendLine(string.Concat(paragraph.Descendants().Where(e=>e.Name.LocalName=="t").Select(e=>e.Value)));
            // The one-million-character cap is checked after each entry's text has been appended.
            if(text.Length>1000000)throw new InvalidOperationException("Isi dokumen terlalu panjang untuk pratinjau.");
        }
        return text.Length==0?"Dokumen tidak memiliki teks yang dapat ditampilkan.":text.ToString();
    }
    /// <summary>
    /// Writes the bytes exactly as read, not the preview text; errors from the dialog or the write
    /// are shown in the status text.
    /// </summary>
    async void Save_Click(object sender,RoutedEventArgs e)
    {if(_bytes==null)return;var dialog=new SaveFileDialog{FileName=_name,Filter="Semua berkas|*.*"};try{if(dialog.ShowDialog(this)==true){await File.WriteAllBytesAsync(dialog.FileName,_bytes);StatusText.Text="Berkas tersimpan.";}}catch(Exception exception){StatusText.Text=exception.Message;}}
    void Close_Click(object sender,RoutedEventArgs e)=>Close();
}
