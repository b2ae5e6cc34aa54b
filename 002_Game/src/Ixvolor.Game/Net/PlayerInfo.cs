/*
 * Holds one player's values as a mutable property bag with no logic of its own; each string and
 * the patron list start non-null, so none is null unless a caller assigns null.
 */
using Godot;
using Ixvolor.Core;
using Ixvolor.Core.Boons;
using Ixvolor.Core.Content;
using System.Collections.Generic;
using System.Text.Json;

namespace Ixvolor.Game.Net
{
    public sealed class PlayerInfo
    {
        public int Peer { get; set; }
        public int Slot { get; set; }
        public string Name { get; set; } = "Warden";
        public Kin Kin { get; set; }
        public WeaponId Weapon { get; set; }
        public string Variety { get; set; } = "";
        public string Pattern { get; set; } = "stripes";
        public string Outfit { get; set; } = "";
        public string Dish { get; set; } = "acorn_stew";
        public string Dish2 { get; set; } = "";
        public int Boons { get; set; }
        public List<Patron> Patrons { get; set; } = new();
        /// <summary>
        /// Starts equal to Pattern's default, but the two are separate properties, so setting one
        /// leaves the other unchanged.
        /// </summary>
        public string ShownPattern { get; set; } = "stripes";
        public float CloseCompany { get; set; }
        public float LoneWarden { get; set; }
    }
}
