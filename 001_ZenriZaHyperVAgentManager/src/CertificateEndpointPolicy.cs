using System;
using System.Text.Json.Nodes;

namespace ZenriZa.HyperV.Agent.Manager;

public static class CertificateEndpointPolicy
{
    // The certificate public hostname and the bound listener intentionally
    // stay separate, so a public hostname can be advertised while the
    // listener keeps the same HTTPS port.
    public static string PublicUrl(JsonObject agent, string bindUrl)
    {
        var configured = agent["CertificatePublicUrl"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(configured))
            return bindUrl;
        // Only scheme, host and port may be set; an absolute path of "/" means no path was given.
        if (!Uri.TryCreate(configured, UriKind.Absolute, out var endpoint)
            || endpoint.Scheme != Uri.UriSchemeHttps
            || endpoint.UserInfo.Length != 0
            || endpoint.AbsolutePath != "/"
            || endpoint.Query.Length != 0
            || endpoint.Fragment.Length != 0)
            throw new InvalidOperationException("证书对外地址必须是 HTTPS 域名或 IP 源地址，不能含路径或凭据。");
        if (!Uri.TryCreate(bindUrl, UriKind.Absolute, out var binding)
            || binding.Scheme != Uri.UriSchemeHttps
            || binding.Port != endpoint.Port)
            throw new InvalidOperationException("域名证书模式下，监听地址必须保持 HTTPS，端口须与证书对外地址一致。");
        return endpoint.GetLeftPart(UriPartial.Authority).TrimEnd('/');
    }
}
