/*
 * Stores a frame rate as a reduced positive fraction and converts between frame counts, seconds
 * and audio sample indices, using integer or decimal arithmetic where exactness matters. Text is
 * parsed either as "num/den" or as a decimal, and decimals go through FromDouble, which snaps them
 * to an integer rate, an n*1000/1001 rate or thousandths. The JSON converter reads numbers through
 * FromDouble and strings through TryParse, and writes the "num/den" text from ToString, so a
 * written value reads back as the same fraction.
 */
namespace EVRARO.Editing;

using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// 영상·클립·트랙·렌더가 공유하는 프레임률 값. 소수는 그대로 가능한 값은 유리수로 보관한다.
/// </summary>
[JsonConverter(typeof(FrameRateJsonConverter))]
public readonly struct FrameRate : IEquatable<FrameRate>
{
    /// <summary>
    /// TryParse also leaves this 60/1 value in its out parameter when it fails.
    /// </summary>
    public static FrameRate Default { get; } = new(60, 1);
    readonly int _num;
    readonly int _den;

    /// <summary>유리수 분자. 잘못된 저장값은 60/1로 보정한다.</summary>
    public int Num => _num <= 0 || _den <= 0 ? 60 : _num;
    /// <summary>유리수 분모. 잘못된 저장값은 1로 보정한다.</summary>
    public int Den => _num <= 0 || _den <= 0 ? 1 : _den;

    public FrameRate(int num, int den)
    {
        // Non-positive parts fall back to 60/1, so every stored value is positive and reduced;
        // Equals compares Num and Den, so an unset (default) value equals the 60/1 it reports.
        if (num <= 0 || den <= 0) { num = 60; den = 1; }
        // Dividing by the GCD means equal rates compare equal however they were written; for
        // example, 60000/2000 gives g = 2000 and is stored as 30/1.
        int g = Gcd(num, den);
        _num = num / g;
        _den = den / g;
    }

    /// <summary>실수 표시·비율 계산용 값. 최종 프레임 해석은 정수 연산을 사용한다.</summary>
    public double Value => Num / (double)Den;

    /// <summary>프레임→초 (float accumulation 금지).</summary>
    public double ToSeconds(long frames) => frames * (double)Den / Num;
    /// <summary>
    /// Decimal keeps the result exact for typical inputs; for example, 30 frames at 30000/1001 is
    /// exactly 1.001 seconds.
    /// </summary>
    public decimal ToSecondsExact(long frames) =>
        (decimal)frames * Den / Num;
    /// <summary>
    /// The value is rounded to nine places and trailing zeros are dropped, so the same 30 frames
    /// prints "1.001" with invariant digits.
    /// </summary>
    public string SecondsText(long frames) =>
        decimal.Round(ToSecondsExact(frames), 9)
            .ToString("0.#########", CultureInfo.InvariantCulture);
    /// <summary>초→프레임 내림 (작은 보정값으로 j*d/n 경계 흔들림 방지).</summary>
    public long FloorFrames(double seconds)
    {
        if (!double.IsFinite(seconds)) return 0;
        // The 1e-6 nudge makes a product that lands just below a whole frame, such as 2.9999999,
        // floor to 3 instead of 2.
        return (long)Math.Floor(seconds * Num / Den + 1e-6);
    }
    /// <summary>초→프레임 가장 가까운 값 (half-away-from-zero, 미디어 시간 그리드 정렬용).</summary>
    public long RoundFrames(double seconds)
    {
        if (!double.IsFinite(seconds)) return 0;
        // For example, 0.5 s at 25/1 is 12.5 frames and rounds to 13, and -0.5 s rounds to -13.
        return (long)Math.Round(
            seconds * Num / Den,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>샘플레이트에서 프레임 경계에 가장 가까운 샘플 번호.</summary>
    public long SampleAt(long frame, int sampleRate)
    {
        // The exact sample index is scaled/Num, and (2*scaled + Num) / (2*Num) rounds it to the
        // nearest integer. For example, frame 1 at 30000/1001 and 48000 Hz is 1601.6, which gives
        // 96126000 / 60000 = 1602.
        long scaled = frame * sampleRate * Den;
        // Integer division truncates toward zero, so a negative frame is rounded on its magnitude
        // and then negated, which keeps halves rounding away from zero.
        if (frame < 0) return -((-2 * scaled + Num) / (2 * Num));
        return (2 * scaled + Num) / (2 * Num);
    }

    /// <summary>"60/1", "30000/1001", "60" 또는 "59.94"를 해석한다.</summary>
    public static bool TryParse(string? text, out FrameRate rate)
    {
        rate = Default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = text.Trim();
        int slash = text.IndexOf('/');
        // Requiring slash > 0 means there must be text before the slash; a leading "/" falls
        // through to the decimal parse, which fails.
        if (slash > 0)
        {
            if (long.TryParse(
                    text[..slash],
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out long num) &&
                long.TryParse(
                    text[(slash + 1)..],
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out long den) &&
                num > 0 && den > 0 &&
                num <= int.MaxValue && den <= int.MaxValue)
            {
                rate = new FrameRate((int)num, (int)den);
                return true;
            }
            // A malformed fraction fails at once and is not retried as a decimal.
            return false;
        }
        if (double.TryParse(
            text,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out double d) && d > 0 && double.IsFinite(d))
        {
            rate = FromDouble(d);
            return true;
        }
        return false;
    }

    /// <summary>흔한 소수형 프레임률을 분수로 복원한다.</summary>
    public static FrameRate FromDouble(double fps)
    {
        if (!double.IsFinite(fps) || fps <= 0) return Default;
        double integer = Math.Round(fps);
        // A value within 0.0005 of a whole number becomes n/1; for example, 59.9996 becomes 60/1.
        if (Math.Abs(fps - integer) < 0.0005) return new FrameRate((int)integer, 1);
        // For example, 29.97 * 1.001 rounds to 30, and 30000/1001 ≈ 29.97003 lies within
        // tolerance, so the result is 30000/1001.
        double ntsc = Math.Round(fps * 1.001);
        if (Math.Abs(fps - ntsc * 1000.0 / 1001.0) < 0.0005)
            return new FrameRate((int)ntsc * 1000, 1001);
        // Any other value is kept to thousandths; for example, 12.345 becomes 12345/1000, which
        // the constructor reduces to 2469/200.
        return new FrameRate((int)Math.Round(fps * 1000.0), 1000);
    }

    public override string ToString() => $"{Num}/{Den}";
    static int Gcd(int a, int b)
    {
        while (b != 0) (a, b) = (b, a % b);
        return Math.Max(1, a);
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append($"{nameof(Num)} = {Num.ToString()}");
        builder.Append(", ");
        builder.Append($"{nameof(Den)} = {Den.ToString()}");
        builder.Append(", ");
        builder.Append($"{nameof(Value)} = {Value.ToString()}");
        return true;
    }

    public static bool operator!=(FrameRate left, FrameRate right)
    {
        return !(left == right);
    }

    public static bool operator==(FrameRate left, FrameRate right)
    {
        return left.Equals(right);
    }

    public override int GetHashCode()
    {
        // The hash depends only on the normalised Num and Den, so rates that are equal always hash
        // the same.
        return EqualityComparer<int>.Default.GetHashCode(Num) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Den);
    }

    public override bool Equals(object? obj)
    {
        return obj is FrameRate rate && Equals(rate);
    }

    public bool Equals(FrameRate other)
    {
        return EqualityComparer<int>.Default.Equals(Num, other.Num) && EqualityComparer<int>.Default.Equals(Den, other.Den);
    }
}

/// <summary>설정·세션 JSON은 원본 표현을 보존하고, 다른 API 소비자에게는 정수/분수 문자열도 허용한다.</summary>
public sealed class FrameRateJsonConverter : JsonConverter<FrameRate>
{
    public override FrameRate Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number &&
            reader.TryGetDouble(out double number))
            return FrameRate.FromDouble(number);
        if (reader.TokenType == JsonTokenType.String &&
            FrameRate.TryParse(reader.GetString(), out FrameRate rate))
            return rate;
        // Tokens other than numbers and strings, and strings that TryParse rejects, throw a
        // JsonException.
        throw new JsonException("프레임률을 읽을 수 없습니다.");
    }

    public override void Write(
        Utf8JsonWriter writer,
        FrameRate value,
        JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
