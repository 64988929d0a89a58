/*
 * Hosts the teacher classes screen and routes the guardian grid's keyboard shortcuts and its copy,
 * paste and clear actions to GuardianNameGridClipboard.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace SolleDex.Views;
public partial class TeacherClassesView:UserControl{
 public TeacherClassesView(){InitializeComponent();}
 /// <summary>
 /// The key handler passes on the grid it receives as sender, while the click handlers always act
 /// on GuardianGrid.
 /// </summary>
 private void GuardianGrid_PreviewKeyDown(object sender,KeyEventArgs e)=>GuardianNameGridClipboard.HandlePreviewKeyDown((DataGrid)sender,e);
 private void GuardianGrid_CopyClick(object sender,RoutedEventArgs e)=>GuardianNameGridClipboard.Copy(GuardianGrid);
 private void GuardianGrid_PasteClick(object sender,RoutedEventArgs e)=>GuardianNameGridClipboard.Paste(GuardianGrid);
 private void GuardianGrid_ClearClick(object sender,RoutedEventArgs e)=>GuardianNameGridClipboard.ClearSelected(GuardianGrid);
}
