namespace DalvoRo.Modules.GalriBexUI;

/// <summary>
/// The dashboard's icons; DashboardTheme.GetIconTexture gives each its
/// texture. Globe is the fallback for a shared-screen icon with no counterpart.
/// </summary>
internal enum DashIcon
{
  Globe,
  Medical,
  Tools,
  SoundFX,
  Gunplay,
  Feedback,
  Cloud,
  Systems,
  Fusion,
  Settings,
  Milsim,
  Overview,
  Teams,
  Objective,
  Spawn,
  Loadout,
  Home,
  Notifications,
  Account,
  Shield,
  Folder,
  Flag,
  Play,
  Map
}
