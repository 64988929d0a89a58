namespace SolleDex.Constants
{
    /// <summary>
    /// Question types that are scored by hand, as stored in assessment_questions.question_type.
    /// </summary>
    public static class AssessmentQuestionTypes
    {
        public const string Isian = "isian";
        public const string Uraian = "uraian";
    }
}
