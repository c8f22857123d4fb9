// Stand-in for Photon's PunRPC attribute (Photon can't be had here).
using System;

namespace Photon.Pun;

[AttributeUsage(AttributeTargets.Method)]
public class PunRPC : Attribute
{
}
