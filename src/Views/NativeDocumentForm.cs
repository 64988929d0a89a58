/*
 * Builds an editable or read-only WPF form over a report-card JObject and writes each edit
 * straight back into that same JObject, raising Edited after every change. The constructor fills
 * in a few missing keys and then picks one layout from the document's shape. Academic reports have
 * year and subjects, mid-semester reports have academicYear and subjects, and star-achievement
 * reports have a rows array. Any other document goes to a generic recursive renderer. The table
 * layouts share small helpers that build two-column field grids, bordered cells and horizontally
 * scrolling wrappers, and every list editor rebuilds its grid after a row is added or removed.
 * ValidateAcademicAttendance is a separate static check for academic documents whose absence
 * counts were entered by hand.
 */
using Newtonsoft.Json.Linq; using System.Globalization; using System.Windows; using System.Windows.Controls; using System.Windows.Automation; using System.Windows.Input; using System.Windows.Media;
namespace SolleDex.Views;
/// <summary>
/// The form is itself the StackPanel, and sections are appended to its children in build order, so
/// the order of AcademicSection calls is the on-screen order.
/// </summary>
internal sealed class NativeDocumentForm : StackPanel {
    /// <summary>
    /// The document is held by reference and changed in place, so the caller sees edits without
    /// copying data back. _sharedStarRange hides the per-student star range and the signature
    /// fields.
    /// </summary>
    private readonly JObject _document; private readonly IReadOnlyList<string> _extracurricularNames; private readonly bool _readOnly; private readonly bool _sharedStarRange;
    /// <summary>
    /// Keys in Hidden are never rendered by the generic Build path, whatever their value.
    /// </summary>
    private static readonly HashSet<string> Hidden = new(StringComparer.Ordinal){"id","studentId","classId","classRoomId","classSubjectId","scoreCount","hasSas","hasLearningObjectives","no","teacherRole","teacher"};
    /// <summary>
    /// Keys in Sources get read-only inputs in both Build and AcademicInput. AcademicInput makes
    /// one exception and lets nisn be edited on academic reports.
    /// </summary>
    private static readonly HashSet<string> Sources = new(StringComparer.Ordinal){"student","studentName","nisn","className","year","academicYear","semester","finalScore","formatif","sumatif","sts","sas","local","isLocalContent","sick","permission","unexplained"};
    /// <summary>
    /// Build renders only keys found here, and the table builders index this map directly, so any
    /// key they show or name needs an entry or the lookup throws.
    /// </summary>
    private static readonly Dictionary<string,string> Labels = new(){["promotion"]="Keterangan kenaikan kelas",["decision"]="Keputusan",["targetClass"]="Kelas tujuan (contoh: IV)",["targetWords"]="Terbilang (contoh: empat)",["student"]="Nama siswa",["studentName"]="Nama siswa",["nis"]="NIS sekolah",["nisn"]="NISN",["className"]="Kelas",["phase"]="Fase",["school"]="Sekolah",["address"]="Alamat sekolah",["year"]="Tahun ajaran",["academicYear"]="Tahun ajaran",["semester"]="Semester",["place"]="Tempat rapor",["reportPlace"]="Tempat rapor",["date"]="Tanggal rapor",["reportDate"]="Tanggal rapor",["parent"]="Nama orang tua",["homeroom"]="Wali kelas",["homeroomName"]="Wali kelas",["homeroomNiy"]="NIY wali kelas",["headmaster"]="Kepala sekolah",["headmasterName"]="Kepala sekolah",["headmasterNiy"]="NIY kepala sekolah",["subjects"]="Mata pelajaran",["extras"]="Ekstrakurikuler",["absent"]="Ketidakhadiran",["name"]="Nama",["local"]="Muatan lokal",["isLocalContent"]="Muatan lokal",["finalScore"]="Nilai akhir dari guru mapel",["strength"]="Kompetensi yang dicapai",["guidance"]="Kompetensi yang perlu ditingkatkan",["predicate"]="Predikat",["description"]="Keterangan",["sick"]="Sakit (hari)",["permission"]="Izin (hari)",["unexplained"]="Tanpa keterangan (hari)",["note"]="Catatan untuk siswa",["homeroomNotes"]="Catatan wali kelas",["highest"]="Bintang tertinggi",["lowest"]="Bintang terendah",["total"]="Total bintang siswa",["rows"]="Kegiatan bintang prestasi",["activity"]="Kegiatan",["points"]="Poin",["formatif"]="Nilai formatif",["sumatif"]="Nilai sumatif",["sts"]="Nilai STS",["sas"]="Nilai SAS",["raporType"]="Jenis rapor"};
    /// <summary>
    /// readOnly is fixed for the control's lifetime. A null name list becomes empty, which leaves
    /// the extracurricular picker with only its placeholder.
    /// </summary>
    public NativeDocumentForm(JObject document, bool readOnly, bool sharedStarRange = false, IReadOnlyList<string>? extracurricularNames = null){_extracurricularNames = extracurricularNames ?? Array.Empty<string>(); _document=document; _readOnly=readOnly; _sharedStarRange=sharedStarRange;
        // On editable even-semester (Genap) academic reports that lack a promotion block, this
        // seeds one that defaults to "naik", so the promotion section has properties to bind to.
        // Read-only views leave the document untouched.
        if(!readOnly && (string?)document["semester"]=="Genap" && document["year"] is not null && document["subjects"] is JArray && document["promotion"] is null) document["promotion"]=new JObject{["decision"]="naik",["targetClass"]="",["targetWords"]=""};
        // Adds an empty nis on editable academic reports so its input row appears, because
        // AcademicFields only shows properties that already exist.
        if(!readOnly && document["year"] is not null && document["subjects"] is JArray && document["nis"] is null) document["nis"]="";
        // The layout is chosen by shape, checked in order. Year with a subjects array wins over
        // academicYear, and a rows array is only considered when neither subject layout matches.
        // For example, a document with academicYear, subjects and rows becomes a mid-semester
        // form. The seeding above runs first, so the new keys are part of the layout.
        if(document["year"] is not null && document["subjects"] is JArray) BuildAcademicTables(); else if(document["academicYear"] is not null && document["subjects"] is JArray) BuildMidTables(); else if(document["rows"] is JArray) BuildStarTables(); else Build(this,document);
    }
    /// <summary>
    /// Raised after every write into the document: row adds and removes, combo changes, and each
    /// keystroke in an editable text input.
    /// </summary>
    public event Action? Edited;
    public bool HasErrors { get; private set; }
    /// <summary>
    /// Recursive fallback renderer. Objects become nested group boxes, arrays become headed lists,
    /// booleans become read-only Ya/Tidak lines, and other scalars become inputs or combos bound to
    /// their JProperty. A predicate inside an extras row gets an A/B/C combo that shows an unknown
    /// stored value as a disabled item. Text inputs are locked when the form is read-only, for
    /// Sources keys, for subject names, and for strength/guidance on academic reports. MaxLength is
    /// 5000, but star documents use 12000 for note, 1000 inside rows and 500 elsewhere, and
    /// promotion fields are capped at 80.
    /// </summary>
    private void Build(StackPanel panel,JObject obj){
        // Promotion is shown only for the Genap semester. With a shared star range, the range and
        // signature keys are skipped only at the top level, because obj must be the document
        // itself; nested keys with the same names still render.
        foreach(var property in obj.Properties().ToArray()) { var key=property.Name; if(key=="promotion" && (string?)_document["semester"]!="Genap") continue; if(_sharedStarRange && obj==_document && key is "highest" or "lowest" or "place" or "date" or "homeroom" or "homeroomNiy" or "headmaster" or "headmasterNiy") continue;
            // Hidden wins over Labels, and a key without a label is dropped silently rather than
            // shown under its raw name.
            if(Hidden.Contains(key)||!Labels.TryGetValue(key,out var label)) continue;
            // Nested objects recurse with a fresh panel, so rules such as the promotion decision
            // combo apply at any depth.
            if(property.Value is JObject child){ var screenGroup = new GroupBox{Header=label,Margin=new Thickness(0,12,0,12),Padding=new Thickness(12)}; var childPanel = new StackPanel(); Build(childPanel,child); screenGroup.Content = childPanel; panel.Children.Add(screenGroup); }
            else if(property.Value is JArray array) { panel.Children.Add(NativeUi.Text(label,17));
                // Top-level subjects on an academic report are handed to the shared subjects table
                // instead of per-row boxes.
                if(key=="subjects" && obj==_document && _document["year"] is not null) {
                    panel.Children.Add(NativeAcademicSubjectsTable.Build(array));
                    continue;
                }
                // An array with no objects is shown as one read-only line; for example, [80, null,
                // "B"] renders as "80  ·  —  ·  B".
                if(array.All(v=>v is not JObject)){ panel.Children.Add(NativeUi.Text(string.Join("  ·  ",array.Select(v=>v.Type==JTokenType.Null?"—":v.ToString())),14)); continue; }
                // Rows live in their own panel so Render can clear and rebuild just this list.
                var items=new StackPanel(); panel.Children.Add(items);
                // Render skips non-object items but still counts them, so the "Baris i+1"
                // numbering follows array positions. Delete buttons exist only on editable rows or
                // extras arrays. They remove the captured row object rather than an index, then
                // rebuild.
                void Render(){items.Children.Clear(); for(var i=0;i<array.Count;i++){ if(array[i] is not JObject row)continue; var rowPanel=new StackPanel(); Build(rowPanel,row); if(!_readOnly&&key is "rows" or "extras") rowPanel.Children.Add(NativeUi.Button("Hapus baris",()=>{array.Remove(row);Edited?.Invoke();Render();return Task.CompletedTask;})); items.Children.Add(new GroupBox{Header=(string?)row["name"] ?? $"Baris {i+1}",Content=rowPanel,Padding=new Thickness(12),Margin=new Thickness(0,0,0,12)}); }}
                // The add button caps extras at 10 and rows at 60 by ignoring further clicks. New
                // items carry the empty fields their layout expects.
                Render(); if(!_readOnly && key is "rows" or "extras") panel.Children.Add(NativeUi.Button("Tambah baris",()=>{if(array.Count>= (key=="extras"?10:60)) return Task.CompletedTask; if(key=="rows") array.Add(new JObject{["activity"]="",["points"]="",["description"]=""}); else array.Add(new JObject{["name"]="",["predicate"]="",["description"]=""}); Edited?.Invoke(); Render(); return Task.CompletedTask;}));
            } else if(property.Value.Type==JTokenType.Boolean) panel.Children.Add(NativeUi.Text(label+": "+((bool)property.Value?"Ya":"Tidak"),14));
            else { if(key=="predicate" && obj.Parent?.Parent is JProperty extrasProperty && extrasProperty.Name=="extras") { string value=property.Value.ToString(); var gradeItems=new List<ComboBoxItem>{new(){Content="Pilih nilai",Tag=""}}; gradeItems.AddRange(new[]{"A","B","C"}.Select(v=>new ComboBoxItem{Content=v,Tag=v})); var selectedGrade=gradeItems.FirstOrDefault(c => (string?)c.Tag==value); if(selectedGrade is null){ selectedGrade=new(){Content=value+" (nilai sebelumnya)",IsEnabled=false}; gradeItems.Add(selectedGrade);} var combo=NativeUi.Combo(panel,"Nilai ekstrakurikuler",gradeItems); combo.SelectedItem=selectedGrade; combo.IsEnabled=!_readOnly; combo.SelectionChanged+=(_,_)=>{ if(combo.SelectedItem is ComboBoxItem item&&item.IsEnabled&&item.Tag is string grade){property.Value=grade;Edited?.Invoke();}}; continue; }
                // Only a decision directly inside the promotion object becomes this combo. Index 1
                // maps to "tidak_naik", and any other stored value shows as "Naik kelas" but is
                // only rewritten when the user changes the selection.
                if(key=="decision" && obj.Parent is JProperty promotionParent && promotionParent.Name=="promotion") { panel.Children.Add(NativeUi.Text("Berdasarkan hasil capaian belajar pada semester 1 dan 2, maka peserta didik dinyatakan tidak naik / naik ke kelas .... (....). Pilihan yang tidak berlaku dicoret pada PDF.",14)); var decision=NativeUi.Combo(panel,"Keputusan",new[]{"Naik kelas","Tidak naik kelas"}); decision.SelectedIndex=property.Value.ToString()=="tidak_naik"?1:0; decision.IsEnabled=!_readOnly; decision.SelectionChanged+=(_,_)=>{property.Value=decision.SelectedIndex==1?"tidak_naik":"naik";Edited?.Invoke();}; continue; }
                // The report type is bound as a plain string, and a null selection writes "sts".
                if(key=="raporType") { var type=NativeUi.Combo(panel,"Jenis rapor",new[]{"sts","sas"}); type.SelectedItem=property.Value.ToString(); type.IsEnabled=!_readOnly; type.SelectionChanged+=(_,_)=>{property.Value=type.SelectedItem?.ToString() ?? "sts";Edited?.Invoke();};}
                else {var text=NativeUi.Input(panel,label,property.Value.Type==JTokenType.Null?"":property.Value.ToString(),key is "strength" or "guidance" or "description" or "note" or "homeroomNotes" or "activity"); bool locked=_readOnly || Sources.Contains(key) || key=="name" && obj.Parent?.Parent is JProperty p && p.Name=="subjects" || _document["subjects"] is not null && _document["year"] is not null && key is "strength" or "guidance"; text.IsReadOnly=locked; text.MaxLength=_document["rows"] is JArray ? key=="note" ? 12000 : obj.Parent?.Parent is JProperty r&&r.Name=="rows"?1000:500 : 5000; if(obj.Parent is JProperty promotionProperty&&promotionProperty.Name=="promotion") text.MaxLength=80; if(!text.IsReadOnly)text.TextChanged+=(_,_)=>{property.Value=text.Text;Edited?.Invoke();};}
            }
        }
    }
    /// <summary>
    /// The academic layout comes in a fixed order: identity, subjects, optional extras, absence,
    /// promotion for Genap only, then signatures. Identity, subjects and signatures always appear;
    /// the other sections only when their data exists.
    /// </summary>
    private void BuildAcademicTables(){AcademicSection("Identitas peserta didik dan periode — NIS/NISN", AcademicFields(_document,"studentName","nis","nisn","className","phase","school","address","year","semester","parent")); base.Children.Add(NativeUi.Text("NIS/NISN hanya untuk rapor, contoh 987/2222222229 atau 987/-. Nomor login diubah operator melalui Data Siswa.",14));
        // The cast relies on the constructor having already checked that subjects is an array
        // before choosing this layout.
        AcademicSection("Mata pelajaran", NativeAcademicSubjectsTable.Build((JArray)_document["subjects"]!));
        if(_document["extras"] is JArray extras) AcademicExtras(extras);
        // Absence is edited per report, and each edit marks the document as manually entered.
        if(_document["absent"] is JObject absent) AcademicSection("Ketidakhadiran", AcademicAbsence(absent));
        // The promotion grid holds the decision combo plus targetClass and targetWords inputs
        // capped at 80 characters. Each input is shown only if its property exists, and the block
        // seeded by the constructor has all three.
        if((string?)_document["semester"]=="Genap" && _document["promotion"] is JObject promotion){var grid=AcademicFieldGrid(); AcademicFieldRow(grid,"Keputusan",AcademicDecision(promotion)); foreach(var key in new[]{"targetClass","targetWords"}) if(promotion.Property(key) is {} property) AcademicFieldRow(grid,Labels[key],AcademicInput(property,80)); AcademicSection("Keterangan kenaikan kelas", AcademicScroll(grid)); base.Children.Add(NativeUi.Text("Berdasarkan hasil capaian belajar pada semester 1 dan 2, maka peserta didik dinyatakan tidak naik / naik ke kelas .... (....). Pilihan yang tidak berlaku dicoret pada PDF.",14));}
        // Academic reports use the short signature keys place, date, homeroom and headmaster. The
        // mid-semester layout uses the longer names.
        AcademicSection("Penandatangan dan tanggal rapor", AcademicFields(_document,"place","date","homeroom","homeroomNiy","headmaster","headmasterNiy"));
    }
    /// <summary>
    /// Builds the sick, permission and unexplained inputs and the status note. inputs keeps each
    /// TextBox by key so the reset button can correct them.
    /// </summary>
    private FrameworkElement AcademicAbsence(JObject absent){var panel=new StackPanel(); var note=NativeUi.Text("",14); var inputs=new Dictionary<string,TextBox>();
        // Reset replaces any non-numeric entry, or any entry over 366, with "0" and keeps valid
        // entries as typed. Setting Text fires each input's TextChanged, which marks absentManual
        // true, so the flag is set to false only after the loop.
        var reset=NativeUi.Button("Gunakan rekap absensi",()=>{foreach(var pair in inputs) if(!int.TryParse(pair.Value.Text,NumberStyles.None,CultureInfo.InvariantCulture,out var days)||days>366) pair.Value.Text="0"; _document["absentManual"]=false; Edited?.Invoke(); return Task.CompletedTask;});
        // Refresh treats a missing absentManual as false, picks the note text from it, and enables
        // reset only on editable forms in manual mode.
        void Refresh(){bool manual=((bool?)_document["absentManual"]).GetValueOrDefault(); note.Text=(manual?"Isian manual untuk rapor ini.":"Mengikuti rekap absensi; hasil rekap diperbarui saat rapor disimpan.")+" Perubahan di sini tidak mengubah absensi harian siswa."; reset.IsEnabled=!_readOnly&&manual;}
        // This extra Click handler re-runs Refresh so the note and the button follow the flag that
        // reset cleared.
        reset.Click+=(_,_)=>Refresh(); panel.Children.Add(note);
        var grid=AcademicFieldGrid();
        // Text is set in the initializer, before any handler exists, so showing the stored value
        // does not mark the report manual.
        foreach(var key in new[]{"sick","permission","unexplained"}){var input=new TextBox{Text=absent[key]?.ToString() ?? "0",IsReadOnly=_readOnly,MinHeight=40,Padding=new Thickness(10,8,10,8),Margin=new Thickness(8),MaxLength=8,VerticalContentAlignment=VerticalAlignment.Center}; AutomationProperties.SetName(input,Labels[key]); inputs[key]=input;
            // NumberStyles.None rejects signs, spaces and separators, so "-1", " 5" and "1,000"
            // are invalid and only 0 to 366 pass. A valid count is stored as an integer. An
            // invalid one is stored as the raw string so that ValidateAcademicAttendance later
            // rejects it. Any keystroke switches the report to manual mode.
            if(!_readOnly) input.TextChanged+=(_,_)=>{bool valid=int.TryParse(input.Text,NumberStyles.None,CultureInfo.InvariantCulture,out var days)&&days<=366; absent[key]=valid?new JValue((long)days):new JValue(input.Text); _document["absentManual"]=true; input.ToolTip=valid?"Jumlah hari untuk rapor ini":"Isi bilangan bulat 0 sampai 366 hari."; input.BorderBrush=new SolidColorBrush(valid?Color.FromRgb(205,220,207):Color.FromRgb(180,50,45)); Edited?.Invoke(); Refresh();};
            AcademicFieldRow(grid,Labels[key],input);}
        // The reset button is created before the inputs because Refresh and the handlers use it,
        // but it is added last. The call to Refresh here sets the initial note.
        panel.Children.Add(AcademicScroll(grid)); if(!_readOnly) panel.Children.Add(reset); Refresh(); return panel;
    }
    /// <summary>
    /// Only documents whose absentManual is a JSON boolean true are checked. Each of the three
    /// counts must be an integer token from 0 to 366. For example, sick stored as the string "3a"
    /// throws with the student's name, and so does a document with no absent object. Documents in
    /// automatic mode are skipped.
    /// </summary>
    internal static void ValidateAcademicAttendance(JArray documents){foreach(var document in documents.OfType<JObject>().Where(d=>d["absentManual"]?.Type==JTokenType.Boolean&&(bool)d["absentManual"]!)) foreach(var key in new[]{"sick","permission","unexplained"}){var value=document["absent"]?[key]; if(value is null||value.Type!=JTokenType.Integer||value.Value<long>()<0||value.Value<long>()>366) throw new InvalidOperationException("Ketidakhadiran "+(string?)document["studentName"]+": isi bilangan bulat 0 sampai 366 hari.");}}
    /// <summary>
    /// Mid-semester layout. The report type combo tags its items sts and sas. A stored value
    /// outside those two appears as a disabled "(nilai sebelumnya)" item: it is displayed and kept
    /// until the user picks sts or sas, but cannot be reselected.
    /// </summary>
    private void BuildMidTables(){AcademicSection("Identitas peserta didik dan periode", OrganizedFields(_document,"studentName","nisn","className","academicYear","semester")); if(_document.Property("raporType") is {} type){var typeItems=new List<ComboBoxItem>{new(){Content="Tengah semester (STS)",Tag="sts"},new(){Content="Akhir semester (SAS)",Tag="sas"}}; var selected=typeItems.FirstOrDefault(c=>(string?)c.Tag==type.Value.ToString()); if(selected is null){selected=new ComboBoxItem{Content=type.Value.ToString()+" (nilai sebelumnya)",IsEnabled=false}; typeItems.Add(selected);} var combo=new ComboBox{ItemsSource=typeItems,SelectedItem=selected,IsEnabled=!_readOnly,MinHeight=40,Margin=new Thickness(8)}; AutomationProperties.SetName(combo,"Jenis rapor"); combo.SelectionChanged+=(_,_)=>{ if(combo.SelectedItem is ComboBoxItem item&&item.IsEnabled&&item.Tag is string value){type.Value=value;Edited?.Invoke();}}; AcademicSection("Pengaturan penilaian", ReportFieldTable(new[]{("Jenis rapor",(FrameworkElement)combo)}));}
        // Scores are display-only. The identity fields are all Sources keys and stay read-only
        // too, so the report type, notes and signatures are the editable parts.
        AcademicSection("Nilai mata pelajaran", MidSubjectTable((JArray)_document["subjects"]!)); base.Children.Add(NativeUi.Text("Nilai formatif, sumatif, STS, dan SAS mengikuti sumber nilai guru mapel. Nilai sumber tidak diubah dari formulir rapor ini.",14));
        AcademicSection("Catatan wali kelas", OrganizedFields(_document,"homeroomNotes"));
        // Mid reports use reportPlace, reportDate, homeroomName and headmasterName rather than the
        // short keys.
        AcademicSection("Penandatangan dan tanggal rapor", OrganizedFields(_document,"reportPlace","reportDate","homeroomName","homeroomNiy","headmasterName","headmasterNiy"));
    }
    /// <summary>
    /// The column count follows the longest score list across subjects, and shorter lists are
    /// padded with "—". For example, subjects with 3 and 5 formatif scores and 2 sumatif each get 5
    /// formative, 2 summative, STS and SAS columns plus the name column. That makes ten columns
    /// with MinWidth 250 + 9 × 82 = 988. An empty subjects array shows a message instead.
    /// </summary>
    private FrameworkElement MidSubjectTable(JArray subjects){var rows=subjects.OfType<JObject>().ToList(); if(rows.Count==0) return NativeUi.Text("Belum ada mata pelajaran pada rapor ini.",14); var formative=rows.Max(r=>(r["formatif"] as JArray)?.Count ?? 0); var summative=rows.Max(r=>(r["sumatif"] as JArray)?.Count ?? 0); var grid=new Grid{MinWidth=250+(formative+summative+2)*82}; grid.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star),MinWidth=250}); for(int i=0;i<formative+summative+2;i++) grid.ColumnDefinitions.Add(new(){Width=new GridLength(82)}); grid.RowDefinitions.Add(new(){Height=GridLength.Auto}); var headers=new[]{"Mata pelajaran"}.Concat(Enumerable.Range(1,formative).Select(i=>"Formatif " + i)).Concat(Enumerable.Range(1,summative).Select(i=>"Sumatif " + i)).Concat(new[]{"STS","SAS"}).ToArray(); for(int i=0;i<headers.Length;i++)AcademicCell(grid,0,i,AcademicText(headers[i],true),true); foreach(var row in rows){int y=grid.RowDefinitions.Count; grid.RowDefinitions.Add(new(){Height=GridLength.Auto,MinHeight=62}); string name=(string?)row["name"] ?? ""; if((bool?)row["isLocalContent"]==true) name+="\nMuatan lokal"; AcademicCell(grid,y,0,AcademicText(name)); int x=1; foreach(var(key,count) in new[]{("formatif",formative),("sumatif",summative)})for(int i=0;i<count;i++){var values=row[key] as JArray;var cell=AcademicText(ReportValue(values is not null&&i<values.Count?values[i]:null));cell.TextAlignment=TextAlignment.Center;AcademicCell(grid,y,x++,cell);} foreach(var key in new[]{"sts","sas"}){var cell=AcademicText(ReportValue(row[key]));cell.TextAlignment=TextAlignment.Center;AcademicCell(grid,y,x++,cell);} } AutomationProperties.SetName(grid,"Nilai mata pelajaran Rapor Mid Semester"); return AcademicScroll(grid);} 
    /// <summary>
    /// Missing tokens, JSON null, and empty or whitespace-only text all render as an em dash;
    /// anything else uses the token's ToString.
    /// </summary>
    private static string ReportValue(JToken? value)=>value is null||value.Type==JTokenType.Null||string.IsNullOrWhiteSpace(value.ToString())?"—":value.ToString();
    /// <summary>
    /// Star layout. With a shared star range, the highest/lowest recap and the whole signature
    /// section are left out, matching the keys Build skips.
    /// </summary>
    private void BuildStarTables(){AcademicSection("Identitas peserta didik dan periode", OrganizedFields(_document,"student","studentName","nisn","className","school","semester","year")); if(_document["rows"] is JArray rows) StarActivityTable(rows); AcademicSection("Rekap bintang siswa", OrganizedFields(_document,_sharedStarRange?new[]{"total"}:new[]{"highest","lowest","total"})); base.Children.Add(NativeUi.Text("Total bintang tetap diisi manual sesuai rekap siswa. Poin kegiatan dan total tidak dihitung ulang oleh tampilan ini.",14)); AcademicSection("Catatan untuk siswa", OrganizedFields(_document,"note")); if(!_sharedStarRange)AcademicSection("Penandatangan dan tanggal rapor", OrganizedFields(_document,"place","date","homeroom","homeroomNiy","headmaster","headmasterNiy"));}
    /// <summary>
    /// Render rebuilds the whole grid from rows on each add or remove, and the Aksi column exists
    /// only when editable. Accessible names use y, the grid row, so the first activity is numbered
    /// 1 because row 0 is the header. A row missing a field shows "—" rather than an input, so no
    /// absent key is created.
    /// </summary>
    private void StarActivityTable(JArray rows){ var container=new StackPanel(); void Render(){container.Children.Clear();var grid=new Grid{MinWidth=_readOnly?700:810};foreach(var width in new[]{new GridLength(2,GridUnitType.Star),new GridLength(125),new GridLength(2,GridUnitType.Star)})grid.ColumnDefinitions.Add(new(){Width=width});if(!_readOnly)grid.ColumnDefinitions.Add(new(){Width=new GridLength(110)});grid.RowDefinitions.Add(new(){Height=GridLength.Auto});var headers=_readOnly?new[]{"Kegiatan","Poin","Keterangan"}:new[]{"Kegiatan","Poin","Keterangan","Aksi"};for(int i=0;i<headers.Length;i++)AcademicCell(grid,0,i,AcademicText(headers[i],true),true);foreach(var row in rows.OfType<JObject>()){int y=grid.RowDefinitions.Count;grid.RowDefinitions.Add(new(){Height=GridLength.Auto,MinHeight=74});foreach(var(key,x)in new[]{("activity",0),("points",1),("description",2)}){FrameworkElement cell;if(row.Property(key) is {} p){var tb=AcademicInput(p,1000,$"{Labels[key]} kegiatan {y}");tb.AcceptsReturn=key is "activity"or"description";tb.MinHeight=key=="points"?40:58;cell=tb;}else cell=AcademicText("—");AcademicCell(grid,y,x,cell);}if(!_readOnly){var remove=NativeUi.Button("Hapus",()=>{rows.Remove(row);Edited?.Invoke();Render();return Task.CompletedTask;});remove.Margin=new Thickness(8);remove.MinHeight=44;AutomationProperties.SetName(remove,"Hapus kegiatan bintang "+y);AcademicCell(grid,y,3,remove);}}
        // Adding is capped at 60 activities, both by the click check and by IsEnabled, which is
        // recomputed on each Render.
        AutomationProperties.SetName(grid,"Kegiatan Rapor Bintang Prestasi");container.Children.Add(AcademicScroll(grid));if(rows.Count==0)container.Children.Add(NativeUi.Text("Belum ada kegiatan bintang prestasi.",14));if(!_readOnly){var add=NativeUi.Button("Tambah baris",()=>{if(rows.Count>=60)return Task.CompletedTask;rows.Add(new JObject{["activity"]="",["points"]="",["description"]=""});Edited?.Invoke();Render();return Task.CompletedTask;});add.IsEnabled=rows.Count<60;container.Children.Add(add);}}
        // Render runs once before the container is placed, so the table exists on first display.
        Render(); AcademicSection("Kegiatan bintang prestasi", container); }
    /// <summary>
    /// Each pair becomes one label/input row of a two-column grid, wrapped in a horizontal
    /// scroller.
    /// </summary>
    internal static FrameworkElement ReportFieldTable(IEnumerable<(string Label,FrameworkElement Input)> fields){var grid=AcademicFieldGrid();foreach(var(label,input)in fields)AcademicFieldRow(grid,label,input);return AcademicScroll(grid);} 
    /// <summary>
    /// Keys absent from the source are skipped, not created. On star documents MaxLength is 12000
    /// for note and 500 for other keys; elsewhere it is 5000. note and homeroomNotes become
    /// multi-line.
    /// </summary>
    private FrameworkElement OrganizedFields(JObject source,params string[] keys){var fields=new List<(string Label,FrameworkElement Input)>();foreach(var key in keys)if(source.Property(key) is {} property){int max=_document["rows"]is JArray? key=="note"?12000:500:5000;var input=AcademicInput(property,max);if(key is "note"or"homeroomNotes"){input.AcceptsReturn=true;input.MinHeight=90;}fields.Add((Labels[key],input));}return ReportFieldTable(fields);}
    /// <summary>
    /// Appends a size-17 heading and its content directly to this panel.
    /// </summary>
    private void AcademicSection(string title,FrameworkElement content){base.Children.Add(NativeUi.Text(title,17));base.Children.Add(content);} 
    /// <summary>
    /// Works like OrganizedFields but uses the default 5000 limit, and labels the nisn row to show
    /// that "-" is allowed.
    /// </summary>
    private FrameworkElement AcademicFields(JObject source,params string[] keys){var grid=AcademicFieldGrid();foreach(var key in keys)if(source.Property(key) is {} prop)AcademicFieldRow(grid,key=="nisn"?"NISN (atau -)":Labels[key],AcademicInput(prop));return AcademicScroll(grid);}
    /// <summary>
    /// Every field grid starts with its own header row, so data rows begin at index 1. The label
    /// column is a fixed 210 px and inputs take the rest.
    /// </summary>
    private static Grid AcademicFieldGrid(){var grid=new Grid{MinWidth=520};grid.ColumnDefinitions.Add(new(){Width=new GridLength(210)});grid.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});grid.RowDefinitions.Add(new(){Height=GridLength.Auto});AcademicCell(grid,0,0,AcademicText("Keterangan",true),true);AcademicCell(grid,0,1,AcademicText("Data / isian",true),true);return grid;} 
    /// <summary>
    /// Rows are appended at the current row count, so calls must come in display order.
    /// </summary>
    private static void AcademicFieldRow(Grid grid,string label,FrameworkElement input){int row=grid.RowDefinitions.Count;grid.RowDefinitions.Add(new(){Height=GridLength.Auto,MinHeight=54});AcademicCell(grid,row,0,AcademicText(label),false);AcademicCell(grid,row,1,input,false);} 
    /// <summary>
    /// An input is read-only when the form is, or when its key is a Sources key, except nisn on
    /// academic reports. nis and nisn are capped at 30 characters whatever maximum is passed. Edits
    /// are written back as strings on every keystroke, so a numeric field turns into a string once
    /// changed. Without accessibleName, the Labels entry for the key must exist.
    /// </summary>
    private TextBox AcademicInput(JProperty property,int maximum=5000,string? accessibleName=null){var input=new TextBox{Text=property.Value.Type==JTokenType.Null?"":property.Value.ToString(),IsReadOnly=_readOnly||Sources.Contains(property.Name)&&!(property.Name=="nisn"&&_document["year"]!=null&&_document["subjects"] is JArray),TextWrapping=TextWrapping.Wrap,AcceptsReturn=property.Name=="description",MinHeight=40,MaxLength=property.Name is "nis"or"nisn"?30:maximum,Padding=new Thickness(10,8,10,8),Margin=new Thickness(8),VerticalContentAlignment=VerticalAlignment.Center};AutomationProperties.SetName(input,accessibleName??Labels[property.Name]);if(!input.IsReadOnly)input.TextChanged+=(_,_)=>{property.Value=input.Text;Edited?.Invoke();};return input;}
    /// <summary>
    /// The second item maps to "tidak_naik" and the first to "naik". The stored value is only
    /// rewritten when the selection changes.
    /// </summary>
    private ComboBox AcademicDecision(JObject promotion){var combo=new ComboBox{ItemsSource=new[]{"Naik kelas","Tidak naik kelas"},SelectedIndex=(string?)promotion["decision"]=="tidak_naik"?1:0,IsEnabled=!_readOnly,MinHeight=40,Margin=new Thickness(8)};AutomationProperties.SetName(combo,"Keputusan");combo.SelectionChanged+=(_,_)=>{promotion["decision"]=combo.SelectedIndex==1?"tidak_naik":"naik";Edited?.Invoke();};return combo;}
    /// <summary>
    /// Follows the star table's rebuild pattern, with a name combo, a grade combo and a description
    /// input. y doubles as the row's number in accessible names.
    /// </summary>
    private void AcademicExtras(JArray extras){var container=new StackPanel();void Render(){container.Children.Clear();var grid=new Grid{MinWidth=_readOnly?640:750};foreach(var width in new[]{new GridLength(1.3,GridUnitType.Star),new GridLength(150),new GridLength(2,GridUnitType.Star)})grid.ColumnDefinitions.Add(new(){Width=width});if(!_readOnly)grid.ColumnDefinitions.Add(new(){Width=new GridLength(110)});grid.RowDefinitions.Add(new(){Height=GridLength.Auto});var headers=_readOnly?new[]{"Ekstrakurikuler","Predikat","Keterangan"}:new[]{"Ekstrakurikuler","Predikat","Keterangan","Aksi"};for(int i=0;i<headers.Length;i++)AcademicCell(grid,0,i,AcademicText(headers[i],true),true);foreach(var row in extras.OfType<JObject>()){int y=grid.RowDefinitions.Count;grid.RowDefinitions.Add(new(){Height=GridLength.Auto,MinHeight=64});AcademicCell(grid,y,0,AcademicExtraName(row,y));AcademicCell(grid,y,1,AcademicGrade(row,y));var description=row.Property("description");AcademicCell(grid,y,2,description is null ? (FrameworkElement)AcademicText("—") : AcademicInput(description,accessibleName:"Keterangan ekstrakurikuler "+y));if(!_readOnly){var remove=NativeUi.Button("Hapus",()=>{extras.Remove(row);Edited?.Invoke();Render();return Task.CompletedTask;});remove.Margin=new Thickness(8);remove.MinHeight=44;AutomationProperties.SetName(remove,"Hapus ekstrakurikuler "+y);AcademicCell(grid,y,3,remove);}}
        container.Children.Add(AcademicScroll(grid));if(extras.Count==0)container.Children.Add(NativeUi.Text(_readOnly?"Belum ada ekstrakurikuler tercatat.":"Belum ada ekstrakurikuler. Tambahkan baris untuk mengisi kegiatan siswa.",14));
        // Extras are capped at 10, and new rows start with an empty name, predicate and
        // description.
        if(!_readOnly){var add=NativeUi.Button("Tambah baris",()=>{if(extras.Count>=10)return Task.CompletedTask;extras.Add(new JObject{["name"]="",["predicate"]="",["description"]=""});Edited?.Invoke();Render();return Task.CompletedTask;});add.IsEnabled=extras.Count<10;container.Children.Add(add);}}
        Render();AcademicSection("Ekstrakurikuler",container);}
    /// <summary>
    /// Offers the operator-provided names with blanks and duplicates removed. The placeholder has
    /// Tag "" and is selectable, so choosing it clears the name, and an empty stored name selects
    /// it. A stored name not in the list shows as a disabled "(isian sebelumnya)" item. It stays
    /// saved while selected but cannot be reselected once the user moves away.
    /// </summary>
    private ComboBox AcademicExtraName(JObject row,int index){var value=(string?)row["name"] ?? ""; var names=_extracurricularNames.Where(n=>!string.IsNullOrWhiteSpace(n)).Distinct().ToList();var items=new List<ComboBoxItem>{new(){Content=names.Count>0?"Pilih ekskul":"Daftar ekskul belum diisi operator",Tag=""}};items.AddRange(names.Select(n=>new ComboBoxItem{Content=n,Tag=n}));var selected=items.FirstOrDefault(c=> (string?)c.Tag==value);if(selected is null){selected=new(){Content=value+" (isian sebelumnya)",IsEnabled=false};items.Add(selected);}var combo=new ComboBox{ItemsSource=items,SelectedItem=selected,IsEditable=false,IsEnabled=!_readOnly,MinHeight=40,Margin=new Thickness(8)};AutomationProperties.SetName(combo,"Nama ekstrakurikuler "+index);combo.SelectionChanged+=(_,_)=>{if(!_readOnly&&combo.SelectedItem is ComboBoxItem item&&item.IsEnabled&&item.Tag is string name){row["name"]=name;Edited?.Invoke();}};return combo;}
    /// <summary>
    /// Uses the same pattern for grades A, B and C. A stored predicate such as "D" shows as a
    /// disabled "(nilai sebelumnya)" entry and is kept until another grade is chosen.
    /// </summary>
    private ComboBox AcademicGrade(JObject row,int index){string value=(string?)row["predicate"] ?? ""; var items=new List<ComboBoxItem>{new(){Content="Pilih nilai",Tag=""}};items.AddRange(new[]{"A","B","C"}.Select(v=>new ComboBoxItem{Content=v,Tag=v}));var selected=items.FirstOrDefault(c=> (string?)c.Tag==value);if(selected is null){selected=new(){Content=value+" (nilai sebelumnya)",IsEnabled=false};items.Add(selected);}var combo=new ComboBox{ItemsSource=items,SelectedItem=selected,IsEnabled=!_readOnly,MinHeight=40,Margin=new Thickness(8)};AutomationProperties.SetName(combo,"Nilai ekstrakurikuler "+index);combo.SelectionChanged+=(_,_)=>{if(combo.SelectedItem is ComboBoxItem item&&item.IsEnabled&&item.Tag is string grade){row["predicate"]=grade;Edited?.Invoke();}};return combo;}    
    private static TextBlock AcademicText(string value,bool header=false)=>new(){Text=value,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(12,10,12,10),VerticalAlignment=VerticalAlignment.Center,FontWeight=header?FontWeights.SemiBold:FontWeights.Normal};
    /// <summary>
    /// Each cell draws its right and bottom border, and only the first column and first row add a
    /// left or top border. Neighbouring cells therefore share single lines instead of doubled ones.
    /// </summary>
    private static void AcademicCell(Grid grid,int row,int column,FrameworkElement content,bool header=false){ var border=new Border{Child=content,BorderBrush=new SolidColorBrush(Color.FromRgb(222,229,235)),BorderThickness=new Thickness(column==0?1:0,row==0?1:0,1,1),Background=new SolidColorBrush(header?Color.FromRgb(239,243,246):Colors.White)}; Grid.SetRow(border,row);Grid.SetColumn(border,column);grid.Children.Add(border);}
    /// <summary>
    /// Tables scroll only horizontally. On resize, the table stretches to the viewer's width but
    /// never below its MinWidth, and that minimum is what brings up the horizontal bar. A wheel
    /// with no modifier key is passed to the nearest enclosing ScrollViewer so the page keeps
    /// scrolling over a table; with a modifier held, this viewer keeps the event.
    /// </summary>
    private static ScrollViewer AcademicScroll(FrameworkElement table){var viewer=new ScrollViewer{Content=table,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Disabled,Margin=new Thickness(0,4,0,16)};viewer.SizeChanged+=(_,_)=>table.Width=Math.Max(table.MinWidth,viewer.ActualWidth);viewer.PreviewMouseWheel+=(_,e)=>{if(Keyboard.Modifiers!=ModifierKeys.None)return;for(DependencyObject? parent=VisualTreeHelper.GetParent(viewer); parent is not null; parent=VisualTreeHelper.GetParent(parent)) if(parent is ScrollViewer outer) { outer.ScrollToVerticalOffset(outer.VerticalOffset-e.Delta); e.Handled=true; break; }};return viewer;}
}
