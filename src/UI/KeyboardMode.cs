/*
 * Defines the four input kinds a keyboard can be set to.
 */
namespace NorlaZa.Borne.UI;

public enum KeyboardMode { Text, Email, Numeric, Phone }
