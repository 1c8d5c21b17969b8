/*
 * The start: does the host's part for the plug-in on the stand-ins, as the game would, and prints
 * what the game would show.
 */
using PairedDrawbridges;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Pair puts two bridges 19.116826 m apart along x, with the second turned 180 degrees. The lone
// bridge sits 30 m away along z.
Scene.Start();
var (a, b) = Scene.Pair(Vector3.zero);
var lone = Scene.Bridge("piece_drawbridge", position: new Vector3(0, 0, 30));
string Partner(GameObject bridge) => bridge.GetComponent<BridgeAgent>().Partner() != null ? "paired" : "no partner";
Console.WriteLine($"Bridge A: {Partner(a)}; bridge B: {Partner(b)}; lone bridge: {Partner(lone)}");

string States() => string.Join("; ", new[] { ("A", a), ("B", b), ("lone", lone) }.Select(x => $"{x.Item1} {(PairRules.Lowered(Scene.State(x.Item2)) ? "lowered" : "raised")}"));
a.GetComponent<Door>().Interact(Scene.Player, false, false);
Console.WriteLine($"Used A: {States()}");
// Sleeps 300 ms and moves the network clock 4 s on. That is past the one-second swing during which
// a door refuses use.
Scene.Wait(4);
b.GetComponent<Door>().Interact(Scene.Player, false, false);
Console.WriteLine($"Used B: {States()}");
Scene.Wait(4);
lone.GetComponent<Door>().Interact(Scene.Player, false, false);
Console.WriteLine($"Used the lone bridge: {States()}");

var ghost = Scene.Ghost("piece_drawbridge", new Vector3(19.5f, 0, 30), 180);
// The deck box is 0.4 m thick with its centre at 0.2 m, so this aims at the top face of A's deck.
Scene.Aim(new Vector3(4, .4f, 0));
Scene.Player.PieceRayTest(out var point, out _, out var piece, out _, out _, false);
Console.WriteLine($"Aiming at A's deck reports {point} on {(piece == a.GetComponent<Piece>() ? "A" : "another piece")}");
var pieces = new List<Piece>();
// pieces starts empty; the next line checks whether the call filled it with the lone bridge.
Scene.Player.FindClosestSnapPoints(ghost.transform, .5f, out var own, out var other, pieces);
Console.WriteLine($"Snapping joins the ghost's {own?.name} at {own?.position} to the {(pieces.Contains(lone.GetComponent<Piece>()) ? "lone bridge's" : "other")} {other?.name} at {other?.position}");
