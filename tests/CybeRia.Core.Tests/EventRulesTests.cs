using CybeRia.Core;

namespace CybeRia.Core.Tests;

public class EventRulesTests
{
}
