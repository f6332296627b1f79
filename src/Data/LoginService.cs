using System.Collections.Concurrent;

namespace quavevik.Data;

/// <summary>后台登录会话：令牌保存在浏览器 localStorage 的 admin_token 中，服务端记录令牌对应的管理员。</summary>
public class LoginService
{
    private readonly ConcurrentDictionary<string, string> _tokens = new();

    public string Login(string username)
    {
        var token = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        _tokens[token] = username;
        return token;
    }

    public bool IsValid(string? token) => !string.IsNullOrEmpty(token) && _tokens.ContainsKey(token);

    public string GetUsername(string? token) =>
        !string.IsNullOrEmpty(token) && _tokens.TryGetValue(token, out var u) ? u : "";

    public void Logout(string? token)
    {
        if (!string.IsNullOrEmpty(token)) _tokens.TryRemove(token, out _);
    }

    // 强制下线该管理员在所有设备上的会话
    public void LogoutAll(string username)
    {
        foreach (var kv in _tokens.Where(kv => kv.Value == username))
            _tokens.TryRemove(kv.Key, out _);
    }
}
