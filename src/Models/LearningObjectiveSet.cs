/*
 * Holds a list of objective texts and an optional update time, read from the objectives and
 * updated_at JSON keys.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SolleDex.Models
{
    public class LearningObjectiveSet
    {
        [JsonProperty("objectives")]
        public List<string> Objectives { get; set; } = new List<string>();

        [JsonProperty("updated_at")]
        public DateTimeOffset? UpdatedAt { get; set; }
    }
}
