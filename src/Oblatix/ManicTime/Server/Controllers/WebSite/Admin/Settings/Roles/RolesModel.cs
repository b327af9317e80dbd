/*
 * Holds the array of role models, each listing its users, for the roles settings page.
 */
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Roles;

public class RolesModel
{
	public RoleModel[] RoleWithUsers { get; set; }
}
