/*
 * Builds a modal editor in code for the order in which a school's subjects appear on reports, with
 * one order per class level from 1 to 6. LoadAsync fetches the stored order for the chosen level
 * and sorts the given subjects by it. The move buttons shift the selected row and mark the list
 * dirty. The dialog's save callback sends the displayed order together with the level and version
 * from the last load. Local flags shared by the closures track loading, unsaved edits and stale
 * loads, and SetState keeps the controls in line with them.
 */
using SolleDex.Services;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Controls;
namespace SolleDex.Views.Dialogs;
public static class SubjectReportOrderEditor
{
    public static async Task ShowAsync(SupabaseService service,Guid schoolId,IReadOnlyList<Models.SchoolSubject> subjects)
    {
        var rows=new System.Collections.ObjectModel.ObservableCollection<Models.SchoolSubject>();
        var level=new ComboBox{ItemsSource=Enumerable.Range(1,6),SelectedItem=1,MinHeight=36};
        var list=new ListBox{ItemsSource=rows,DisplayMemberPath="Name",MinHeight=240,MaxHeight=350};
        var message=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,0)};
        // loadVersion is a generation counter: each load captures its own value and drops its
        // results if a later load or the dialog closing has bumped it since. loadedLevel is the
        // level actually shown, which can differ from the combo box while a load is pending.
        bool loading=false,loaded=false,dirty=false,suppress=false;int loadVersion=0;string? version=null;int loadedLevel=1;
        var up=new Button{Content="Naik",Margin=new Thickness(0,0,8,0),Padding=new Thickness(16,8,16,8)}; var down=new Button{Content="Turun",Padding=new Thickness(16,8,16,8)};
        void SetState()
        {
            up.IsEnabled=loaded&&!loading&&list.SelectedIndex>0;down.IsEnabled=loaded&&!loading&&list.SelectedIndex>=0&&list.SelectedIndex<rows.Count-1;list.IsEnabled=loaded&&!loading;
        }
        async Task LoadAsync()
        {
            int generation=++loadVersion,chosen=(int)level.SelectedItem;loading=true;loaded=false;message.Text="Memuat urutan…";SetState();
            try
            {
                var json=await service.GetSubjectReportOrderAsync(schoolId,chosen);
                if(generation!=loadVersion)return;
                // A missing or non-array subject_ids gives an empty order; a malformed or
                // duplicate id throws, and the error is reported in the message.
                var ids=(((json?["subject_ids"]) as JArray)?.Select(x=>Guid.Parse(x.ToString()))?.ToList())??new List<Guid>();
                var ranks=ids.Select((id,i)=>new{id,i}).ToDictionary(x=>x.id,x=>x.i);
                var updated=json?["updated_at"];
                // updated_at is kept as a string to send back on save. A date token is written in
                // round-trip "O" form with the invariant culture, so local formatting cannot
                // change it.
                version=(updated?.Type==JTokenType.Date)?updated.ToObject<DateTimeOffset>().ToString("O",System.Globalization.CultureInfo.InvariantCulture):(updated?.Type==JTokenType.Null?null:updated?.ToString());
                rows.Clear();
                // Subjects not in the stored order get rank int.MaxValue and sort last in their
                // given order, since OrderBy is stable; for example, a stored order [B, A] with
                // subjects A, B, C gives B, A, C.
                foreach(var s in subjects.OrderBy(s=>ranks.GetValueOrDefault(s.Id,int.MaxValue)))rows.Add(s);
                loadedLevel=chosen;dirty=false;loaded=true;message.Text="Pilih mapel, lalu gunakan Naik/Turun.";
            }
            catch(Exception exception){if(generation==loadVersion)message.Text="Urutan belum dapat dimuat: "+exception.Message;}
            finally{if(generation==loadVersion){loading=false;SetState();}}
        }
        void Move(int delta)
        {
            int index=list.SelectedIndex,target=index+delta;
            if(!loaded||loading||index<0||target<0||target>=rows.Count)return;
            // The selection follows the moved item, so repeated clicks keep moving the same
            // subject.
            rows.Move(index,target);list.SelectedIndex=target;dirty=true;SetState();
        }
        list.SelectionChanged+=(_,_)=>SetState();
        up.Click+=(_,_)=>Move(-1);
        down.Click+=(_,_)=>Move(1);
        var reload=new Button{Content="Muat ulang",Padding=new Thickness(16,8,16,8),Margin=new Thickness(8,0,0,0)};
        reload.Click+=async(_,_)=>{if(!dirty||MessageBox.Show("Muat ulang dan abaikan perubahan urutan?","Urutan mapel",MessageBoxButton.YesNo)==MessageBoxResult.Yes)await LoadAsync();};
        // If the user declines, the combo box is set back to loadedLevel; suppress stops that
        // reset from re-entering this handler and starting a load.
        level.SelectionChanged+=async(_,_)=>{if(suppress)return;if(dirty&&MessageBox.Show("Pindah level dan abaikan perubahan urutan yang belum disimpan?","Urutan mapel",MessageBoxButton.YesNo)!=MessageBoxResult.Yes){suppress=true;level.SelectedItem=loadedLevel;suppress=false;return;}await LoadAsync();};
        var dialog=new EditorDialog("Urutan mapel rapor per level",async()=>
        {
            if(!loaded||loading)return"Tunggu sampai urutan mapel selesai dimuat.";
            // Saves under loadedLevel, the level whose order is on screen, and returns null; a
            // returned string is the message for the not-ready case.
            await service.SaveSubjectReportOrderAsync(schoolId,loadedLevel,rows.Select(s=>s.Id),version);
            return null;
        });
        dialog.Fields.Children.Add(new TextBlock{Text="Urutan berlaku untuk seluruh kelas pada level yang dipilih. Mapel wajib dan muatan lokal tetap berada pada kelompok rapornya. Rapor yang sudah ditandatangani tidak diubah.",TextWrapping=TextWrapping.Wrap});
        dialog.Add("Level kelas",level);dialog.Add("Urutan mata pelajaran",list);
        var actions=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,10,0,0)};actions.Children.Add(up);actions.Children.Add(down);actions.Children.Add(reload);
        dialog.Fields.Children.Add(actions);dialog.Fields.Children.Add(message);
        await LoadAsync();
        dialog.ShowDialog();
        // Bumping the counter after the dialog closes makes any load still in flight discard its
        // result.
        _ = ++loadVersion;
    }
}
