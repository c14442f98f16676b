/*
 * Hosts CaptureManagerUIService over basic HTTP on a loopback port with the JWT behavior, then
 * calls GetWorkflowResults with no token, an altered token, an expired token and a valid one. Only
 * the fault message shows where each call stopped: the first three at the inspector, the valid one
 * inside the service, which has no workflow loaded.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Calbevex.BELVIZA.API;
using Calbevex.BELVIZA.CaptureManager;
using Calbevex.BELVIZA.Utilities.JWT;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace CaptureManager.Tests
{
  public class JwtValidationEndpointBehaviorTests
  {
    [Fact]
    public void MutualAuthenticationLetsOnlyCallsWithAValidTokenThrough()
    {
      // Port 0 lets the system pick a free port; the listener stops at once so the host can use
      // it.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      var address = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/CaptureManager/";
      listener.Stop();

      // Joined as MainWindow.OpenHTTPConnection joins them in MA mode.
      var host = new ServiceHost(typeof(CaptureManagerUIService), new Uri(address));
      // The behavior reads the "certificate" setting from the test configuration, which must name
      // a certificate matching TestData/jwt.pfx for the valid token to pass.
      host.AddServiceEndpoint(typeof(ICaptureManagerUI), new BasicHttpBinding(), "").Behaviors.Add(new JwtValidationEndpointBehavior());
      host.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
      host.Open();
      var factory = new ChannelFactory<ICaptureManagerUI>(new BasicHttpBinding(), new EndpointAddress(address));
      try
      {
        var key = new X509SecurityKey(new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData/jwt.pfx"), "test"));
        var handler = new JwtSecurityTokenHandler();
        // Not-before and issued-at are one hour before expiry: for expires = now − 1h they are now
        // − 2h, so the token is already past its end.
        Func<DateTime, string> token = expires => handler.WriteToken(handler.CreateJwtSecurityToken(null, null, null, expires.AddHours(-1), expires, expires.AddHours(-1), new SigningCredentials(key, SecurityAlgorithms.RsaSha256)));
        var valid = token(DateTime.UtcNow.AddHours(1));
        // Changes the character 20 from the end, which lies in the signature, to A or B, whichever
        // differs.
        var altered = valid.Substring(0, valid.Length - 20) + (valid[valid.Length - 20] == 'A' ? 'B' : 'A') + valid.Substring(valid.Length - 19);

        Assert.Equal("The JSON Web Token is missing.", Call(factory, null));
        Assert.Equal("The JSON Web Token is not valid.", Call(factory, altered));
        Assert.Equal("The JSON Web Token is not valid.", Call(factory, token(DateTime.UtcNow.AddHours(-1))));
        Assert.Equal("GetWorkflowResults(): Workflow is not loaded.", Call(factory, valid));
      }
      finally
      {
        factory.Abort();
        host.Close();
      }
    }

    /// <summary>
    /// The header is set on the outgoing message properties inside the scope, so it goes out as the
    /// HTTP Authorization header; a null token sends none.
    /// </summary>
    private static string Call(ChannelFactory<ICaptureManagerUI> factory, string token)
    {
      var channel = factory.CreateChannel();
      using (new OperationContextScope((IContextChannel)channel))
      {
        if (token != null)
        {
          var request = new HttpRequestMessageProperty();
          request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
          OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = request;
        }
        // ThrowsAny also accepts fault subtypes such as FaultException<ExceptionDetail>.
        return Assert.ThrowsAny<FaultException>(() => channel.GetWorkflowResults()).Message;
      }
    }
  }
}
