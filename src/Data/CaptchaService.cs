using System.Security.Cryptography;
using System.Text;

namespace quavevik.Data;

/// <summary>内置图片验证码：4 位字符 + SVG 图片（data URI，可直接用于 img src）。</summary>
public static class CaptchaService
{
    private const string Chars = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKMNPQRSTUVWXYZ23456789"; // 去掉易混的 l/i/0/1/O

    public static (string Text, string Image) Generate()
    {
        var text = new string(Enumerable.Range(0, 4).Select(_ => Chars[RandomNumberGenerator.GetInt32(Chars.Length)]).ToArray());
        var svg = new StringBuilder("<svg xmlns='http://www.w3.org/2000/svg' width='120' height='40' viewBox='0 0 120 40'><rect width='120' height='40' fill='#f3f4f6'/>");
        // 干扰线
        for (int i = 0; i < 4; i++)
            svg.Append($"<line x1='{RandomNumberGenerator.GetInt32(120)}' y1='{RandomNumberGenerator.GetInt32(40)}' x2='{RandomNumberGenerator.GetInt32(120)}' y2='{RandomNumberGenerator.GetInt32(40)}' stroke='#9ca3af' stroke-width='1'/>");
        for (int i = 0; i < text.Length; i++)
        {
            var x = 14 + i * 26;
            var rotate = RandomNumberGenerator.GetInt32(-20, 21);
            svg.Append($"<text x='{x}' y='29' font-size='24' font-weight='700' font-family='Arial, sans-serif' fill='#374151' transform='rotate({rotate} {x + 8} 20)'>{text[i]}</text>");
        }
        svg.Append("</svg>");
        return (text, "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svg.ToString())));
    }
}
