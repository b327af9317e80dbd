/*
 * Serves the admin endpoints under ui-api/setup that build the tracker client deployment file, and
 * each action first asserts the CreateSetup operation. Get returns the stored deployment content
 * after PrepareSecrets. Post sends the same content as an indented camelCase JSON attachment,
 * filling in defaults and forcing the override field. CheckUser validates a client account and
 * reports a ClientValidStatus. Under ManicTime authentication it checks the user database,
 * otherwise it checks Windows credentials through PrincipalContext. Any exception becomes Invalid.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Deployment;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
    /// <summary>
    /// The class itself has no Authorize attribute, so each action carries its own.
    /// </summary>
    [Route("ui-api/setup")]
    public class SetupController : Controller
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;
        private readonly ILogger<SetupController> _logger;

        public SetupController(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            GlobalAppSettings globalAppSettings,
            IUserDatabase userDatabase,
            ILogger<SetupController> logger
        )
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
            _logger = logger;
        }

        [HttpGet]
        [Route("")]
        [Authorize]
        public DeploymentFileDto Get()
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
            // Here the flag is true, while CheckUser passes false before reading Server.Password.
            // Any return value is ignored, and the same deploymentContent reference is returned.
            DeploymentFileDtoExtensions.PrepareSecrets(deploymentContent, true);

            return deploymentContent;
        }

        [HttpGet]
        [Route("checkUser")]
        [Authorize]
        public async Task<object> CheckUser(
            string clientUsername,
            string clientPassword,
            bool updateClientPassword,
            CancellationToken cancellationToken
        )
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            try
            {
                // A null or empty name is rejected before any lookup or credential check.
                if (string.IsNullOrEmpty(clientUsername))
                    return ClientValidStatus.Invalid;

                var globalAppSettings = _globalAppSettings.GetSnapshot();
                if (globalAppSettings.AuthenticationType() == UserTypes.ManicTime)
                {
                    // The key is lowercased, so "Alice" is looked up as "alice".
                    var mtUsers = await _userDatabase.GetAsync(
                        UserDatabaseQuery.All.WithUserTypeAndKey(UserTypes.ManicTime, clientUsername.ToLower()),
                        cancellationToken
                    );

                    if (mtUsers.Length == 0)
                        return ClientValidStatus.Invalid;

                    // The result is Locked when no match has a null LockSecret. If more than one
                    // match is unlocked, SingleOrDefault throws, and the catch below turns that
                    // into Invalid.
                    return mtUsers.SingleOrDefault(a => a.LockSecret == null) is null ? ClientValidStatus.Locked : ClientValidStatus.Valid;
                }

                // A Windows name must have exactly one backslash. "CORP\jane" splits into CORP and
                // jane, while "jane" or "a\b\c" gives Invalid. The first part is passed as the
                // domain and the second as the user name.
                var userAndDomain = clientUsername.Split('\\');
                if (userAndDomain.Length != 2)
                    return ClientValidStatus.Invalid;

                // When the password is not being updated, the stored server password from the
                // deployment content is checked instead. It is null if Server is missing.
                if (!updateClientPassword)
                {
                    var deploymentFileDto = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                    DeploymentFileDtoExtensions.PrepareSecrets(deploymentFileDto, false);
                    clientPassword = deploymentFileDto?.Server?.Password;
                }

                return CheckWindowsUser(userAndDomain[0], userAndDomain[1], clientPassword) ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking user {user}", clientUsername);
                return ClientValidStatus.Invalid;
            }
        }

        [HttpPost]
        [Route("")]
        [Authorize]
        public object Post(
            CancellationToken cancellationToken
        )
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            // The content type and disposition are set so the browser saves the JSON as
            // ManicTimeTrackerSettings.json.
            Response.ContentType = MediaTypes.ApplicationJson;
            Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

            // With no stored content a fresh object is used. A missing server URL falls back to
            // the request scheme, "://" and the host with its port.
            var deploymentFileDto = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();
            deploymentFileDto.Server ??= new ClientSettingsServerDto();
            deploymentFileDto.Server.Url ??= $"{Request.Scheme}://{Request.Host}";

            // The downloaded file always carries "forbid" here, whatever value was stored.
            deploymentFileDto._override = "forbid";

            // Null properties are left out and names are camelCased, so fields that were never set
            // do not appear in the file.
            return Json(deploymentFileDto, new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
        }


        [SupportedOSPlatform("windows")]
        private bool CheckWindowsUser(string domain, string userName, string password)
        {
            // A domain equal to the machine name, ignoring case, is checked against local
            // accounts, and anything else against the domain.
            var contextType = domain.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;
            try
            {
                // The context is disposed after validation. Failures are logged and return false
                // here, so CheckUser's own catch never sees them.
                using var principalContext = new PrincipalContext(contextType, domain);
                return principalContext.ValidateCredentials(userName, password);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking Windows user {user}", userName);
                return false;
            }
        }
    }

    public class SetupPostViewModel
    {
        public string ServerUrl { get; set; }
        public string DataFolderOption { get; set; }
        public string DataFolder { get; set; }
        public string LogOnAs { get; set; }
        public string ClientUsername { get; set; }
        public string ClientPassword { get; set; }
        public bool UpdateClientPassword { get; set; }
        public bool UpdatePassword { get; set; }
        public bool LogOnAsFollowingMtAuth { get; set; }
        public string ClientUsernameMtAuth { get; set; }
        public bool SendAsFollowingUser { get; set; }
    }
}
