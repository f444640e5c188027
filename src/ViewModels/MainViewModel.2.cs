using System.Runtime.CompilerServices;
using GarriTra.Models;
using GarriTra.Services;

namespace GarriTra.ViewModels;

/// <summary>
/// Ordering of name and number parts in generated file names.
/// </summary>
public enum FileNameFormat
{
    NumberName,
    NameNumber,
    NumberOnly
}

public enum TitleProcessMode
{
    Replace,
    DeleteWord,
    DeleteLine
}
