using GARVARIA.Domain.Models;

namespace GARVARIA.Infrastructure.Rendering;

/// <summary>
///     خدمة ChartDataDecimator - تقليل نقاط البيانات مع الحفاظ على المنحنى
///     تستخدم خوارزمية Largest Triangle Three Buckets (LTTB) لأفضل دقة
/// </summary>
public static class ChartDataDecimator
{
    /// <summary>
    ///     تقليل نقاط البيانات بناءً على النطاق المرئي
    /// </summary>
    public static List<OHLCData> Decimate(
        List<OHLCData> data,
        int visibleStartIndex,
        int visibleEndIndex,
        int targetPoints)
    {
        // Empty input, or a visible range of fewer than two points after clamping, yields an empty
        // list.
        if (data == null || data.Count == 0)
            return new List<OHLCData>();

        visibleStartIndex = Math.Max(0, visibleStartIndex);
        visibleEndIndex = Math.Min(data.Count - 1, visibleEndIndex);

        if (visibleStartIndex >= visibleEndIndex)
            return new List<OHLCData>();

        var visibleData = data.Skip(visibleStartIndex).Take(visibleEndIndex - visibleStartIndex + 1).ToList();

        // Returns a copy of the visible slice when no thinning is needed.
        if (visibleData.Count <= targetPoints)
            return visibleData;

        return LargestTriangleThreeBuckets(visibleData, targetPoints);
    }

    /// <summary>
    ///     خوارزمية LTTB (Largest Triangle Three Buckets)
    ///     تحافظ على الشكل العام للمنحنى
    /// </summary>
    private static List<OHLCData> LargestTriangleThreeBuckets(List<OHLCData> data, int threshold)
    {
        if (data.Count <= threshold)
            return data;

        var sampled = new List<OHLCData>(threshold);

        // الاحتفاظ بأول نقطة
        sampled.Add(data[0]);

        // Spacing of the inner buckets; the first and last points are kept apart. Example: 1002
        // points with threshold 12 gives every = 100.
        var every = (double)(data.Count - 2) / (threshold - 2);

        var a = 0;

        for (var i = 0; i < threshold - 2; i++)
        {
            // Bucket i covers indices from floor(i*every)+1 up to but not including
            // floor((i+1)*every)+1; with every = 100, bucket 0 is 1 to 100.
            var rangeStart = (int)Math.Floor(i * every) + 1;
            var rangeEnd = (int)Math.Floor((i + 1) * every) + 1;
            rangeEnd = Math.Min(rangeEnd, data.Count - 1);

            // حساب متوسط النطاق التالي
            double avgX = 0;
            double avgY = 0;
            // The next bucket's average point, in index and Close, is the third triangle corner.
            var avgStart = (int)Math.Floor((i + 1) * every) + 1;
            var avgEnd = (int)Math.Floor((i + 2) * every) + 1;
            // Capped at Count rather than Count-1, so the last point can count in the final
            // average.
            avgEnd = Math.Min(avgEnd, data.Count);

            var avgRangeLength = avgEnd - avgStart;
            if (avgRangeLength > 0)
            {
                for (var j = avgStart; j < avgEnd; j++)
                {
                    avgX += j;
                    avgY += data[j].Close;
                }

                avgX /= avgRangeLength;
                avgY /= avgRangeLength;
            }

            // البحث عن النقطة مع أكبر مثلث
            var maxArea = -1.0;
            // If the bucket is empty its start index is used anyway.
            var maxAreaPoint = rangeStart;

            var aX = a;
            var aY = data[a].Close;

            for (var j = rangeStart; j < rangeEnd; j++)
            {
                // Twice the triangle area from the cross product, halved; x is the index and y is
                // Close, so other OHLC fields do not affect selection.
                var area = Math.Abs((aX - avgX) * (data[j].Close - aY) - (aX - j) * (avgY - aY)) * 0.5;

                if (area > maxArea)
                {
                    maxArea = area;
                    maxAreaPoint = j;
                }
            }

            sampled.Add(data[maxAreaPoint]);
            // The chosen point becomes the fixed corner for the next bucket.
            a = maxAreaPoint;
        }

        sampled.Add(data[data.Count - 1]);

        return sampled;
    }

    /// <summary>
    ///     حساب عدد النقاط المستهدفة بناءً على عرض الرسم البياني
    /// </summary>
    public static int CalculateTargetPoints(int pixelWidth, int totalDataPoints)
    {
        // حوالي 2 نقاط لكل بكسل للحفاظ على الوضوح
        var idealPoints = pixelWidth * 2;

        // لكن ليس أكثر من البيانات المتاحة
        var targetPoints = Math.Min(idealPoints, totalDataPoints);

        // حد أدنى معقول
        targetPoints = Math.Max(100, targetPoints);

        // حد أعلى للأداء
        targetPoints = Math.Min(2000, targetPoints);

        // Result is always in 100 to 2000, even above totalDataPoints; Decimate then returns the
        // data unthinned. Example: 800 px gives 1600.
        return targetPoints;
    }

    /// <summary>
    ///     البحث السريع عن الـ index بناءً على الوقت
    /// </summary>
    public static int FindIndexByTime(List<OHLCData> data, DateTime targetTime)
    {
        // Returns 0 for empty data, same as a time before the first bar.
        if (data == null || data.Count == 0)
            return 0;

        // Binary search للبحث السريع
        var left = 0;
        var right = data.Count - 1;

        // Lower-bound search on data sorted by Time: index of the first bar at or after
        // targetTime, or the last index when all are earlier.
        while (left < right)
        {
            var mid = (left + right) / 2;
            if (data[mid].Time < targetTime)
                left = mid + 1;
            else
                right = mid;
        }

        return left;
    }

    /// <summary>
    ///     حساب النطاق المرئي من الـ axis
    /// </summary>
    public static (int start, int end) FindVisibleRange(List<OHLCData> data, double minX, double maxX,
        int bufferBars = 50)
    {
        if (data == null || data.Count == 0)
            return (0, 0);

        // تحويل المواضع إلى أوقات
        var minTime = DateTime.FromOADate(minX);
        var maxTime = DateTime.FromOADate(maxX);

        var start = FindIndexByTime(data, minTime);
        var end = FindIndexByTime(data, maxTime);

        // إضافة buffer لضمان عدم وجود فجوات عند الحواف
        start = Math.Max(0, start - bufferBars);
        // Example: 1000 bars, view at 100 to 200 with buffer 50 gives 50 to 250.
        end = Math.Min(data.Count - 1, end + bufferBars);

        return (start, end);
    }
}
