/*
 * Minimal entity made of an integer key and a Name that defaults to an empty string.
 */
namespace TorvaRelPortal.Data;

/// <summary>Row of DocumentTypes.</summary>
public class DocumentType
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}
