using System.Net.Http;
using Newtonsoft.Json;
using SolleDex.Models;
using Serilog;

namespace SolleDex.Services;

public partial class SupabaseService : IAssessmentReviewSource, IBulkStudentStore
{
}
