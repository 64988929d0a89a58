/*
 * Converts between a list of text rows and single-column spreadsheet clipboard text with tab-style
 * quoting: Parse reads it, Copy writes what Parse reads back, and Paste overlays parsed rows onto
 * a copy of a list.
 */
using System.Text;
namespace SolleDex.Services
{
    public static class ObjectiveClipboard
    {
        public static List<string> Parse(string text)
        {
            string value = text.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n');
            var rows = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false, closed = false;
            for (int i=0;i<value.Length;i++)
            {
                char c=value[i];
                // A quote opens a cell only at its start; inside, doubled quotes become one and
                // newlines or tabs are kept, and after the closing quote only a newline or the end
                // of text may follow.
                if(quoted){if(c=='"'&&i+1<value.Length&&value[i+1]=='"'){cell.Append('"');i++;}else if(c=='"'){quoted=false;closed=true;}else cell.Append(c);}
                else if(c=='"'&&cell.Length==0&&!closed)quoted=true;
                else if(c=='\t')throw new InvalidOperationException("Pilih satu kolom tujuan pembelajaran, tanpa kolom nomor TP.");
                else if(c=='\n'){rows.Add(cell.ToString());cell.Clear();closed=false;}
                else {if(closed)throw new InvalidOperationException("Format salinan TP tidak valid. Salin ulang kolom TP."); cell.Append(c);}
            }
            if(quoted)throw new InvalidOperationException("Tanda kutip pada salinan TP belum lengkap.");
            // A trailing newline adds no empty row: "a\nb\n" and "a\nb" both give two rows.
            if(cell.Length>0||!value.EndsWith('\n'))rows.Add(cell.ToString());
            if(rows.Count<1||rows.Count>30||rows.Any(s=>s.Length>2000))throw new InvalidOperationException("Tempel maksimal 30 TP, masing-masing maksimal 2000 karakter.");
            return rows;
        }
        /// <summary>
        /// Empty cells are quoted so ["a", ""] round-trips instead of losing its last row.
        /// </summary>
        public static string Copy(IEnumerable<string> rows)=>string.Join("\n",rows.Select(s=>s.Length==0||s.IndexOfAny(new[]{'\t','\r','\n','"'})>=0?"\""+s.Replace("\"","\"\"")+"\"":s));
        public static List<string> Paste(IReadOnlyList<string> rows,int start,string text)
        {
            var parsed=Parse(text);
            if(start<0||start>rows.Count||start+parsed.Count>30)throw new InvalidOperationException("Blok tempel melebihi batas 30 TP. Pilih baris awal lain.");
            var result=rows.ToList();
            // Example: 5 rows, start 3, 4 parsed rows replace rows 3–4 and append 2, giving 7.
            for(int i=0;i<parsed.Count;i++)if(start+i<result.Count)result[start+i]=parsed[i];else result.Add(parsed[i]);
            return result;
        }
    }
}
