/*
 * Holds the fields read from an identity barcode in an immutable record, where only the raw input
 * is required, and provides a BOF decoder that extracts none of them.
 */
using System;

namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Every parameter after RawData defaults to null, so callers may leave out sex, document type,
/// nationality, military details and issue date.
/// </summary>
public sealed record ExtractedBarcodeData(
	string? FirstName,
	string? LastName,
	string? MiddleName,
	DateOnly? DateOfBirth,
	DateOnly? ExpirationDate,
	string? IdNumber,
	string? JurisdictionCode,
	string? Address,
	string? City,
	string? State,
	string? PostalCode,
	string RawData,
	string? Sex = null,
	string? DocumentType = null,
	string? Nationality = null,
	string? Rank = null,
	string? Branch = null,
	string? MilitaryCardFormat = null,
	DateOnly? IssueDate = null);
/// <summary>
/// Null BOF barcode decoder. Returns null unconditionally.
/// </summary>
public sealed class NullBofBarcodeDecoder : IBofBarcodeDecoder
{
	/// <summary>
	/// The argument is never read, so empty or null input gives the same result.
	/// </summary>
	public ExtractedBarcodeData? DecodeBof(string rawBarcodeData) => null;
}
