/*
 * Checks a bearer JSON Web Token on every request that reaches the endpoint it is added to. The
 * constructor loads the certificate once and keeps its key in the validation parameters;
 * ApplyDispatchBehavior then registers this same instance as a message inspector, so
 * AfterReceiveRequest runs before each operation and stops the call by throwing a FaultException.
 * The other interface methods do nothing.
 */
using System;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Microsoft.IdentityModel.Tokens;

namespace Calbevex.BELVIZA.Utilities.JWT
{
  /// <summary>
  /// Mutual authentication: every request must carry a JSON Web Token in its HTTP header
  /// "Authorization: Bearer &lt;token&gt;", signed with the key of the certificate that the setting
  /// "certificate" names and within its lifetime; any other request is refused before the
  /// operation runs.
  /// </summary>
  public class JwtValidationEndpointBehavior : IEndpointBehavior, IDispatchMessageInspector
  {
    private const string BearerPrefix = "Bearer ";
    private readonly TokenValidationParameters ValidationParameters;

    public JwtValidationEndpointBehavior()
    {
      // The setting is combined with the program folder, so a relative name such as "jwt.cer" is
      // read from beside the program; without the setting, Path.Combine gets null and the
      // constructor throws.
      var certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["certificate"]));
      // Issuer and audience are not checked, so any token signed with this key passes; lifetime
      // checking keeps its default and stays on.
      ValidationParameters = new TokenValidationParameters
      {
        IssuerSigningKey = new X509SecurityKey(certificate),
        ValidateIssuer = false,
        ValidateAudience = false
      };
    }

    public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
    {
    }

    public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
    {
    }

    public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
    {
      // One instance serves every request, and after construction ValidationParameters is only
      // read.
      endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
    }

    public void Validate(ServiceEndpoint endpoint)
    {
    }

    public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
    {
      object property;
      string authorization = null;
      // On a binding without an HTTP request property the header stays null and the request is
      // refused as missing.
      if (request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out property))
      {
        authorization = ((HttpRequestMessageProperty)property).Headers[HttpRequestHeader.Authorization];
      }

      // The prefix match ignores case: "bearer abc.def.ghi" passes, and Substring(7) leaves
      // "abc.def.ghi".
      if (authorization == null || !authorization.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
      {
        throw new FaultException("The JSON Web Token is missing.");
      }

      try
      {
        SecurityToken token;
        // The validated token is not used; only whether ValidateToken throws decides the outcome.
        new JwtSecurityTokenHandler().ValidateToken(authorization.Substring(BearerPrefix.Length).Trim(), ValidationParameters, out token);
      }
      catch (Exception ex)
      {
        // The reason goes only to the log; the client always gets the same message.
        Log.WriteWarning("JwtValidationEndpointBehavior: " + ex.Message);
        throw new FaultException("The JSON Web Token is not valid.");
      }
      return null;
    }

    public void BeforeSendReply(ref Message reply, object correlationState)
    {
    }
  }
}
