/*
 * Carries a role name plus the AllUsers and Users name arrays for the role save form, with no
 * logic.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Roles;

public class SaveRoleGetModel
{
	public string Name { get; set; }
	public string[] AllUsers { get; set; }
	public string[] Users { get; set; }
}
