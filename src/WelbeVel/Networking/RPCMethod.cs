using UnityEngine;
using System;

namespace WelbeVel.Networking
{
    //Attribute
    [AttributeUsage(AttributeTargets.Method)]
    public class RPCMethod : PropertyAttribute{}
}
