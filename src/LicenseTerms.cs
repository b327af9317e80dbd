/*
 * Holds license terms: a perpetual flag, an optional expiry date and seat count, and a product
 * name.
 */
using System;

internal record LicenseTerms(bool IsPerpetual, DateOnly? ExpiryDate, int? SeatCount, string ProductName);
