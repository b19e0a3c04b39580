using System;
using System.Buffers;
using System.Globalization;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace GBase.EntityFrameworkCore.Extensions
{
    //
    // 摘要:
    //     GBase 專用的 DbFunctions 擴充方法。
    public static class GBaseDbFunctionsExtensions
    {
        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期
        //
        // 返回:
        //     diff;The number of years by which startDate and endDate are different;
        //     The number of date parts by which startDate and endDate are different.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int DateDiffYear([CanBeNull] this DbFunctions _, DateTime startDate, DateTime endDate)
        {
            // Counts calendar-year boundaries crossed; month, day, time and DateTime.Kind are
            // ignored. Example: December 31 to January 1 of the next year gives 1, while January 1
            // to December 31 of the same year gives 0. The result is negative when endDate is
            // earlier.
            return endDate.Year - startDate.Year;
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        // 返回:
        //     The number of years by which startDate and endDate are different or null if either
        //     startDate or endDate are null;
        //   The number of date parts by which startDate and endDate are different.
        //     Or null if either startDate or endDate are null.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int? DateDiffYear([CanBeNull] this DbFunctions _, DateTime? startDate, DateTime? endDate)
        {
            // A null on either side returns null, and the non-null overload is not called. Both
            // values must be present.
            if (!startDate.HasValue || !endDate.HasValue)
            {
                return null;
            }

            // Both values are present here, so the plain DateTime year rule applies.
            return DateDiffYear(_, startDate.Value, endDate.Value);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期
        //
        // 返回:
        //     The number of years by which startDate and endDate are different;
        //   The number of date parts by which startDate and endDate are different.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int DateDiffYear([CanBeNull] this DbFunctions _, DateTimeOffset startDate, DateTimeOffset endDate)
        {
            // Both values are converted to UTC first, so the year comes from the UTC instant, not
            // the local offset. Example: 00:30 on January 1 at offset +01:00 is 23:30 on December
            // 31 in UTC, so against a UTC December 31 value it gives 0.
            return DateDiffYear(_, startDate.UtcDateTime, endDate.UtcDateTime);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        // 返回:
        //     The number of years by which startDate and endDate are different or null if either
        //     startDate or endDate are null;
        //   The number of date parts by which startDate and endDate are different.
        //     Or null if either startDate or endDate are null.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int? DateDiffYear([CanBeNull] this DbFunctions _, DateTimeOffset? startDate, DateTimeOffset? endDate)
        {
            // Either offset missing gives null. Otherwise both go through the UTC conversion of
            // the non-null overload.
            if (!startDate.HasValue || !endDate.HasValue)
            {
                return null;
            }

            return DateDiffYear(_, startDate.Value, endDate.Value);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期
        //
        // 返回:
        //     The number of years by which startDate and endDate are different;
        //   The number of date parts by which startDate and endDate are different.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int DateDiffYear([CanBeNull] this DbFunctions _, DateOnly startDate, DateOnly endDate)
        {
            // Same year-boundary rule as the DateTime overload. DateOnly has no time or offset, so
            // no conversion is needed.
            return endDate.Year - startDate.Year;
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        // 返回:
        //     The number of years by which startDate and endDate are different or null if either
        //     startDate or endDate are null;
        //   The number of date parts by which startDate and endDate are different.
        //     Or null if either startDate or endDate are null.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int? DateDiffYear([CanBeNull] this DbFunctions _, DateOnly? startDate, DateOnly? endDate)
        {
            // Either DateOnly missing gives null.
            if (!startDate.HasValue || !endDate.HasValue)
            {
                return null;
            }

            return DateDiffYear(_, startDate.Value, endDate.Value);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期
        //
        // 返回:
        //     The number of months by which startDate and endDate are different;
        //   The number of date parts by which startDate and endDate are different.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int DateDiffMonth([CanBeNull] this DbFunctions _, DateTime startDate, DateTime endDate)
        {
            // Counts month boundaries: 12 per year of difference plus the month difference, with
            // days ignored. Example: January 31 to February 1 gives 1. January 1 to March 31 of
            // the next year gives 12 * 1 + 3 - 1 = 14.
            return 12 * (endDate.Year - startDate.Year) + endDate.Month - startDate.Month;
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        // 返回:
        //     The number of months by which startDate and endDate are different or null if
        //     either startDate or endDate are null;
        //   The number of date parts by which startDate and endDate are different.
        //     Or null if either startDate or endDate are null.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int? DateDiffMonth([CanBeNull] this DbFunctions _, DateTime? startDate, DateTime? endDate)
        {
            // Null in either argument gives null before any month arithmetic runs.
            if (!startDate.HasValue || !endDate.HasValue)
            {
                return null;
            }

            return DateDiffMonth(_, startDate.Value, endDate.Value);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期
        //
        // 返回:
        //     The number of months by which startDate and endDate are different;
        //   The number of date parts by which startDate and endDate are different.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int DateDiffMonth([CanBeNull] this DbFunctions _, DateTimeOffset startDate, DateTimeOffset endDate)
        {
            // Months are taken from the UTC instants. An offset can move a value across a month
            // boundary and change the count by one.
            return DateDiffMonth(_, startDate.UtcDateTime, endDate.UtcDateTime);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        // 返回:
        //     The number of months by which startDate and endDate are different or null if
        //     either startDate or endDate are null;
        //   The number of date parts by which startDate and endDate are different.
        //     Or null if either startDate or endDate are null.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int? DateDiffMonth([CanBeNull] this DbFunctions _, DateTimeOffset? startDate, DateTimeOffset? endDate)
        {
            // Either offset missing gives null; otherwise the UTC-based overload runs.
            if (!startDate.HasValue || !endDate.HasValue)
            {
                return null;
            }

            return DateDiffMonth(_, startDate.Value, endDate.Value);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期
        //
        // 返回:
        //     The number of months by which startDate and endDate are different;
        //   The number of date parts by which startDate and endDate are different.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int DateDiffMonth([CanBeNull] this DbFunctions _, DateOnly startDate, DateOnly endDate)
        {
            // Same month-boundary formula as the DateTime overload. Example: November to February
            // of the next year gives 12 * 1 + 2 - 11 = 3.
            return 12 * (endDate.Year - startDate.Year) + endDate.Month - startDate.Month;
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        // 返回:
        //     The number of months by which startDate and endDate are different or null if
        //     either startDate or endDate are null;
        //   The number of date parts by which startDate and endDate are different.
        //     Or null if either startDate or endDate are null.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int? DateDiffMonth([CanBeNull] this DbFunctions _, DateOnly? startDate, DateOnly? endDate)
        {
            // Either DateOnly missing gives null.
            if (!startDate.HasValue || !endDate.HasValue)
            {
                return null;
            }

            return DateDiffMonth(_, startDate.Value, endDate.Value);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期
        //
        // 返回:
        //     The number of days by which startDate and endDate are different;
        //   The number of date parts by which startDate and endDate are different.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int DateDiffDay([CanBeNull] this DbFunctions _, DateTime startDate, DateTime endDate)
        {
            // Both values are truncated to midnight first, so this counts day boundaries, not
            // elapsed 24-hour periods. Example: 23:59 to 00:01 the next day gives 1, and 00:01 to
            // 23:59 on the same day gives 0. TimeSpan.Days keeps the sign.
            return (endDate.Date - startDate.Date).Days;
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        // 返回:
        //     The number of days by which startDate and endDate are different or null if
        //     either startDate or endDate are null;
        //   The number of date parts by which startDate and endDate are different.
        //     Or null if either startDate or endDate are null.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int? DateDiffDay([CanBeNull] this DbFunctions _, DateTime? startDate, DateTime? endDate)
        {
            // Null in either argument gives null before truncation to midnight.
            if (!startDate.HasValue || !endDate.HasValue)
            {
                return null;
            }

            return DateDiffDay(_, startDate.Value, endDate.Value);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期
        //
        // 返回:
        //     The number of days by which startDate and endDate are different;
        //   The number of date parts by which startDate and endDate are different.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int DateDiffDay([CanBeNull] this DbFunctions _, DateTimeOffset startDate, DateTimeOffset endDate)
        {
            // Midnight is taken in UTC, not at the given offset, so day boundaries follow UTC.
            return DateDiffDay(_, startDate.UtcDateTime, endDate.UtcDateTime);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        // 返回:
        //     The number of days by which startDate and endDate are different or null if
        //     either startDate or endDate are null;
        //   The number of date parts by which startDate and endDate are different.
        //     Or null if either startDate or endDate are null.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int? DateDiffDay([CanBeNull] this DbFunctions _, DateTimeOffset? startDate, DateTimeOffset? endDate)
        {
            // Either offset missing gives null.
            if (!startDate.HasValue || !endDate.HasValue)
            {
                return null;
            }

            return DateDiffDay(_, startDate.Value, endDate.Value);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期
        //
        // 返回:
        //     The number of days by which startDate and endDate are different;
        //   The number of date parts by which startDate and endDate are different.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int DateDiffDay([CanBeNull] this DbFunctions _, DateOnly startDate, DateOnly endDate)
        {
            // DayNumber counts whole days from the start of the calendar, so the difference is
            // calendar days directly. Example: the first of January to the first of February gives
            // 31.
            return endDate.DayNumber - startDate.DayNumber;
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        // 返回:
        //     The number of days by which startDate and endDate are different or null if
        //     either startDate or endDate are null;
        //   The number of date parts by which startDate and endDate are different.
        //     Or null if either startDate or endDate are null.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int? DateDiffDay([CanBeNull] this DbFunctions _, DateOnly? startDate, DateOnly? endDate)
        {
            // Either DateOnly missing gives null.
            if (!startDate.HasValue || !endDate.HasValue)
            {
                return null;
            }

            return DateDiffDay(_, startDate.Value, endDate.Value);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期
        //
        // 返回:
        //     The number of hours by which startDate and endDate are different;
        //   The number of date parts by which startDate and endDate are different.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int DateDiffHour([CanBeNull] this DbFunctions _, DateTime startDate, DateTime endDate)
        {
            // Builds on the day-boundary count: days times 24 plus the hour difference, with
            // minutes ignored. Example: 22:50 to 01:10 the next day gives 1 * 24 + 1 - 22 = 3.
            // Across DateTime's full range the count stays below 3,652,059 * 24, about 87.6
            // million, which fits in int.
            return checked(DateDiffDay(_, startDate, endDate) * 24 + endDate.Hour - startDate.Hour);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        // 返回:
        //     The number of hours by which startDate and endDate are different or null if either
        //     startDate or endDate are null;
        //   The number of date parts by which startDate and endDate are different.
        //     Or null if either startDate or endDate are null.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int? DateDiffHour([CanBeNull] this DbFunctions _, DateTime? startDate, DateTime? endDate)
        {
            // Null in either argument gives null.
            if (!startDate.HasValue || !endDate.HasValue)
            {
                return null;
            }

            return DateDiffHour(_, startDate.Value, endDate.Value);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期
        //
        // 返回:
        //     The number of hours by which startDate and endDate are different;
        //   The number of date parts by which startDate and endDate are different.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int DateDiffHour([CanBeNull] this DbFunctions _, DateTimeOffset startDate, DateTimeOffset endDate)
        {
            // Hours are counted between the UTC instants, so differing offsets on the two values
            // are already accounted for.
            return DateDiffHour(_, startDate.UtcDateTime, endDate.UtcDateTime);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        // 返回:
        //     The number of hours by which startDate and endDate are different or null if either
        //     startDate or endDate are null;
        //   The number of date parts by which startDate and endDate are different.
        //     Or null if either startDate or endDate are null.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int? DateDiffHour([CanBeNull] this DbFunctions _, DateTimeOffset? startDate, DateTimeOffset? endDate)
        {
            // Either offset missing gives null.
            if (!startDate.HasValue || !endDate.HasValue)
            {
                return null;
            }

            return DateDiffHour(_, startDate.Value, endDate.Value);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期
        //
        // 返回:
        //     The number of minutes by which startDate and endDate are different;
        //   The number of date parts by which startDate and endDate are different.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int DateDiffMinute([CanBeNull] this DbFunctions _, DateTime startDate, DateTime endDate)
        {
            // Hour count times 60 plus the minute difference, with seconds ignored. Example: 10:59
            // to 11:01 gives 1 * 60 + 1 - 59 = 2. A span beyond about 35.8 million hours, roughly
            // 4,083 years, exceeds int and throws OverflowException.
            return checked(DateDiffHour(_, startDate, endDate) * 60 + endDate.Minute - startDate.Minute);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        // 返回:
        //     The number of minutes by which startDate and endDate are different or null if
        //     either startDate or endDate are null;
        //   The number of date parts by which startDate and endDate are different.
        //     Or null if either startDate or endDate are null.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int? DateDiffMinute([CanBeNull] this DbFunctions _, DateTime? startDate, DateTime? endDate)
        {
            // Null in either argument gives null.
            if (!startDate.HasValue || !endDate.HasValue)
            {
                return null;
            }

            return DateDiffMinute(_, startDate.Value, endDate.Value);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期
        //
        // 返回:
        //     The number of minutes by which startDate and endDate are different;
        //   The number of date parts by which startDate and endDate are different.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int DateDiffMinute([CanBeNull] this DbFunctions _, DateTimeOffset startDate, DateTimeOffset endDate)
        {
            // Minutes are counted between the UTC instants.
            return DateDiffMinute(_, startDate.UtcDateTime, endDate.UtcDateTime);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        // 返回:
        //     The number of minutes by which startDate and endDate are different or null if
        //     either startDate or endDate are null;
        //   The number of date parts by which startDate and endDate are different.
        //     Or null if either startDate or endDate are null.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int? DateDiffMinute([CanBeNull] this DbFunctions _, DateTimeOffset? startDate, DateTimeOffset? endDate)
        {
            // Either offset missing gives null.
            if (!startDate.HasValue || !endDate.HasValue)
            {
                return null;
            }

            return DateDiffMinute(_, startDate.Value, endDate.Value);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期
        //
        // 返回:
        //     The number of seconds by which startDate and endDate are different;
        //   The number of date parts by which startDate and endDate are different.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int DateDiffSecond([CanBeNull] this DbFunctions _, DateTime startDate, DateTime endDate)
        {
            // Minute count times 60 plus the second difference, with fractions of a second
            // ignored. Example: 10:00:59.9 to 10:01:00.1 gives 1 * 60 + 0 - 59 = 1. A span beyond
            // 2,147,483,647 seconds, about 68 years, throws OverflowException.
            return checked(DateDiffMinute(_, startDate, endDate) * 60 + endDate.Second - startDate.Second);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        // 返回:
        //     The number of seconds by which startDate and endDate are different or null if
        //     either startDate or endDate are null;
        //   The number of date parts by which startDate and endDate are different.
        //     Or null if either startDate or endDate are null.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int? DateDiffSecond([CanBeNull] this DbFunctions _, DateTime? startDate, DateTime? endDate)
        {
            // Null in either argument gives null.
            if (!startDate.HasValue || !endDate.HasValue)
            {
                return null;
            }

            return DateDiffSecond(_, startDate.Value, endDate.Value);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期
        //
        // 返回:
        //     The number of seconds by which startDate and endDate are different;
        //   The number of date parts by which startDate and endDate are different.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int DateDiffSecond([CanBeNull] this DbFunctions _, DateTimeOffset startDate, DateTimeOffset endDate)
        {
            // Seconds are counted between the UTC instants.
            return DateDiffSecond(_, startDate.UtcDateTime, endDate.UtcDateTime);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        // 返回:
        //     The number of seconds by which startDate and endDate are different or null if
        //     either startDate or endDate are null;
        //   The number of date parts by which startDate and endDate are different.
        //     Or null if either startDate or endDate are null.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int? DateDiffSecond([CanBeNull] this DbFunctions _, DateTimeOffset? startDate, DateTimeOffset? endDate)
        {
            // Either offset missing gives null.
            if (!startDate.HasValue || !endDate.HasValue)
            {
                return null;
            }

            return DateDiffSecond(_, startDate.Value, endDate.Value);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期
        //
        // 返回:
        //     The number of microseconds by which startDate and endDate are different;
        //   The number of date parts by which startDate and endDate are different.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int DateDiffMicrosecond([CanBeNull] this DbFunctions _, DateTime startDate, DateTime endDate)
        {
            // Unlike the other units, this measures elapsed time, not boundaries crossed. A tick
            // is 100 ns, so dividing by 10 gives microseconds, and integer division truncates
            // toward zero: 15 ticks gives 1 and -15 gives -1. The checked cast throws
            // OverflowException past 2,147,483,647 µs, about 35.8 minutes.
            return checked((int)((endDate.Ticks - startDate.Ticks) / 10));
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        // 返回:
        //     The number of microseconds by which startDate and endDate are different or null
        //     if either startDate or endDate are null;
        //   The number of date parts by which startDate and endDate are different.
        //     Or null if either startDate or endDate are null.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int? DateDiffMicrosecond([CanBeNull] this DbFunctions _, DateTime? startDate, DateTime? endDate)
        {
            // Null in either argument gives null.
            if (!startDate.HasValue || !endDate.HasValue)
            {
                return null;
            }

            return DateDiffMicrosecond(_, startDate.Value, endDate.Value);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期
        //
        // 返回:
        //     The number of microseconds by which startDate and endDate are different;
        //   The number of date parts by which startDate and endDate are different.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int DateDiffMicrosecond([CanBeNull] this DbFunctions _, DateTimeOffset startDate, DateTimeOffset endDate)
        {
            // Ticks are compared on the UTC instants, so the offsets cancel out.
            return DateDiffMicrosecond(_, startDate.UtcDateTime, endDate.UtcDateTime);
        }

        //
        // 摘要:
        //     Translate the DATEDIFF GBase function. Calculates the difference between two date
        //     parts.
        //
        // 參數:
        //   startDate:
        //     The start date;
        //     以標準形式指定的開始日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        //   endDate:
        //     The end date
        //     以標準形式指定的結束日期。如果 startDate 或 endDate 中有一個是 null 則結果為 null。
        //
        // 返回:
        //     The number of microseconds by which startDate and endDate are different or null
        //     if either startDate or endDate are null;
        //   The number of date parts by which startDate and endDate are different.
        //     Or null if either startDate or endDate are null.
        //
        // 備註:
        //     See http://msdn.microsoft.com/en-us/library/ms189794.aspx for more information
        //     on DATEDIFF.
        public static int? DateDiffMicrosecond([CanBeNull] this DbFunctions _, DateTimeOffset? startDate, DateTimeOffset? endDate)
        {
            // Either offset missing gives null.
            if (!startDate.HasValue || !endDate.HasValue)
            {
                return null;
            }

            return DateDiffMicrosecond(_, startDate.Value, endDate.Value);
        }

        //
        // 摘要:
        //     Translates the LIKE operator. Determines whether a specified character string
        //     matches a specified pattern.
        //
        // 參數:
        //   matchExpression:
        //     The matchExpression.
        //
        //   pattern:
        //     The GBase SQL Expression Pattern.
        //     See http://msdn.microsoft.com/en-us/library/ms179859.aspx for samples.
        //
        // 類型參數:
        //   T:
        //     ToString will be called on any reference type
        //
        // 返回:
        //     True if the passed character string matches the specified pattern, otherwise
        //   False.
        public static bool Like<T>(this DbFunctions _, T matchExpression, string pattern)
        {
            // No escape character is passed.
            return LikeCore(matchExpression, pattern, null);
        }

        //
        // 摘要:
        //     Translates the LIKE operator. Determines whether a specified character string
        //     matches a specified pattern.
        //
        // 參數:
        //   matchExpression:
        //     The matchExpression.
        //
        //   pattern:
        //     The GBase SQL Expression Pattern.
        //     See http://msdn.microsoft.com/en-us/library/ms179859.aspx for samples.
        //
        //   escapeCharacter:
        //     The escapeCharacter.
        //
        // 類型參數:
        //   T:
        //     ToString will be called on any reference type
        //
        // 返回:
        //     True if the passed character string matches the specified pattern, otherwise
        //   False.
        public static bool Like<T>(this DbFunctions _, T matchExpression, string pattern, string escapeCharacter)
        {
            // escapeCharacter is passed through unchanged.
            return LikeCore(matchExpression, pattern, escapeCharacter);
        }

        /// <summary>
        /// Turns matchExpression into a string before handing it to the string-based Like. Only
        /// IConvertible values and byte arrays are turned into text.
        /// </summary>
        private static bool LikeCore<T>(T matchExpression, string pattern, string escapeCharacter)
        {
            // IConvertible covers strings, numbers, bool, char, DateTime and enums. The invariant
            // culture keeps the text independent of the current culture, so 1.5 becomes "1.5",
            // never "1,5".
            if (matchExpression is IConvertible convertible)
            {
                return DbFunctionsExtensions.Like(EF.Functions, convertible.ToString(CultureInfo.InvariantCulture), pattern, escapeCharacter);
            }

            if (matchExpression is byte[] array)
            {
                // BitConverter writes uppercase hex pairs separated by dashes, so { 0x0A, 0x1F }
                // becomes "0A-1F".
                string value = BitConverter.ToString(array);
                // Removing the dashes leaves contiguous hex, "0A1F", for the pattern to match. An
                // empty array gives an empty string.
                return DbFunctionsExtensions.Like(EF.Functions, value.Replace("-", string.Empty), pattern, escapeCharacter);
            }

            // Null and every other type return false, and ToString is never called on them.
            return false;
        }

        public static bool Match
        ([CanBeNull] this DbFunctions _, [NotNull] string[] properties, [CanBeNull] string pattern, GBaseMatchSearchMode searchMode)
        {
            // Calling it directly always throws, because it has no client-side evaluation. It has
            // to be used inside a query the provider translates.
            throw new InvalidOperationException(CoreStrings.FunctionOnClient("Match"));
        }
    }
}
