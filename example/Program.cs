/*
 * Does the host's part in the shortest way: starts the stand-in game on the built mod, joins a
 * player, spawns a wolf, gives the player the mod's sword, swings it at the wolf, lets time pass
 * and prints what came back.
 */
using System;
using System.Linq;
using Vintagestory.StandIn;

var game = StandInGame.Start(AppContext.BaseDirectory, seed: 7);
var player = game.Join("ann", 0, 0, 0);
var wolf = game.Spawn("game:wolf", 0, 0, 2);
game.Give(player, "lhinsignia:sword");
game.LookAt(player.Server.Entity, 0, 0.5, 2);
game.Select(player, wolf);
float before = game.Health(wolf);
bool landed = game.LeftClick(player);
game.Tick(2000);
Console.WriteLine($"Swing at the wolf with {player.Server.Entity.RightHandItemSlot.Itemstack.Collectible.Code}: landed {landed}, damage {game.LastAttack.Damage:0.##}{(game.LastAttack.Critical ? " (critical)" : "")}");
Console.WriteLine($"Wolf health: {before} -> {game.Health(wolf)}");
Console.WriteLine("Sounds: " + string.Join(", ", game.Sounds.Select(s => s.Location.ToString()).Distinct()));
Console.WriteLine("Messages: " + string.Join(" | ", game.Client.IngameErrors.Select(e => e.Text).Concat(player.Server.IngameErrors.Select(e => e.Text))));
game.Dispose();
