/*
 * Holds the id and display name of one extracurricular option.
 */
using System;

namespace SolleDex.Models;

/// <summary>Pilihan ekstrakurikuler siswa.</summary>
public class ExtracurricularChoice
{
    public Guid Id { get; set; }

    public string Name { get; set; } = "";
}
