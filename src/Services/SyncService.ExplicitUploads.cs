/*
 * Limits Newtonsoft JSON output for types directly marked [Table] to properties directly marked
 * [Column]; other types keep the default property list.
 */
#nullable enable
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace SolleDex.Services
{
    // Supabase generated columns (submits.nilai, submit_answers.is_correct) cannot be
    // sent in payloads; upload only writable columns explicitly.
    internal sealed class ColumnOnlyResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            var props = base.CreateProperties(type, memberSerialization);
            if (type.GetCustomAttributes(typeof(TableAttribute), false).Length == 0) return props;
            // Properties without an attribute provider are dropped too, so a [Table] type with no
            // [Column] members serializes as {}.
            return props.Where(p => p.AttributeProvider != null && p.AttributeProvider.GetAttributes(typeof(ColumnAttribute), false).Count > 0).ToList();
        }
    }
}
