/*
 * Four enums for city side, land value, density and zone type, whose members count up from 0.
 */
namespace CustomBuildings.Shared;

public enum CitySide { North = 0, East, South, West }

public enum LandValue { veryLow = 0, low, medium, high, veryHigh }

public enum Density { low = 0, medium, high, veryHigh }

public enum ZoneType { residential = 0, commercial, industrial, municipal, publicProperty, privateProperty }
