/*
 * Lists the five commands the client can send to control an application.
 */
namespace ZalleTor.App.Client.Applications
{
	internal enum AgentControlCommandEnum
	{
		Run,
		Refresh,
		Install,
		ReInstall,
		Uninstall
	}
}
