using SolleDex.ViewModels;
using System.Windows;
namespace SolleDex.Views.Dialogs;
public partial class SubjectDialog:Window{public SubjectDialog(){InitializeComponent();}public SubjectDialog(SubjectDialogViewModel viewModel):this(){DataContext=viewModel;viewModel.RequestClose+=()=>{DialogResult=viewModel.Saved;Close();};}}
