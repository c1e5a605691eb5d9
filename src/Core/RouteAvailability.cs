/*
 * Defines five route availability states, with underlying values from 0 (Ready) to 4 (Impossible).
 */
using System;using System.Collections.Generic;using System.Linq;
namespace BeyondMastery.Core{
 public enum RouteAvailability{Ready,Recoverable,MissingPrerequisite,TemporarilyUnavailable,Impossible}
}
