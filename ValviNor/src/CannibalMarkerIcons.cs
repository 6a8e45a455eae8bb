/*
 * Maps object model numbers to marker icon file names, which are looked up by model to choose an
 * object's image; several models share one file, as the door and corpse-loot entries do.
 */
using System.IO;using System.Text;
namespace ValviNor;
static class CannibalMarkerIcons{
 /// <summary>
 /// Each crate entry follows the pattern marker_model_crate_{model}.png, and the icon self-test
 /// checks this for every listed crate.
 /// </summary>
 internal static readonly Dictionary<int,string>Assets=new(){[13158]="marker_code_lock.png",[11667]="marker_color_medkit.png",[12296]="marker_color_totem_dull.png",[12373]="marker_fuel_can.png",[11746]="marker_key.png",[12776]="marker_armor.png",[11923]="marker_model_object_11923.png",
  [1500]="marker_door.png",[18154]="marker_door.png",[5056]="marker_cave_door.png",[12331]="marker_model_crate_12331.png",[11661]="marker_color_generator.png",[5054]="marker_corpse_loot.png",[5066]="marker_corpse_loot.png",[5055]="marker_corpse_loot.png",[5062]="marker_corpse_loot.png",
  [5063]="marker_corpse_loot.png",[5064]="marker_corpse_loot.png",[5067]="marker_corpse_loot.png",[5400]="marker_corpse_loot.png",[5065]="marker_corpse_loot.png",[2041]="marker_model_crate_2041.png",[5449]="marker_model_crate_5449.png",[12730]="marker_model_crate_12730.png",
  [12478]="marker_model_crate_12478.png",[12440]="marker_model_crate_12440.png",[-300052]="marker_generator_site.png",[-300053]="marker_door.png",[-300051]="marker_fuel_barrel.png",[-300054]="marker_motorcycle.png",[-300050]="marker_color_generator.png"};}
