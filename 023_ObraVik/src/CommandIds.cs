/// <summary>
/// IDs of the package's plain menu commands (SettingsMenuCommand and the tool-window commands) in the
/// command set PackageGuids.DebugEngineGuidValue.
/// </summary>
enum WindowEvent
{
	Event256 = 256,
	Event257 = 257,
	Event258 = 258,
	Event259 = 259,
	Event260 = 260,
	Event261 = 261,
	Event262 = 262,
	Event263 = 263,
	Event264 = 264,
	Event265 = 265,
	Event272 = 272,
	Event274 = 274,
	Event276 = 276,
	Event277 = 277,
	Event278 = 278,
	Event279 = 279,
	Event280 = 280,
	Event281 = 281,
	Event282 = 282,
	Event283 = 283,
	Event284 = 284,
	Event287 = 287,
	Event289 = 289,
	Event290 = 290,
	Event291 = 291,
	Event292 = 292,
	Event293 = 293,
	Event294 = 294,
	Event296 = 296,
	Event299 = 299,
	Event301 = 301,
	Event512 = 512,
	Event513 = 513,
	Event514 = 514,
	Event515 = 515,
	Event516 = 516,
	Event517 = 517,
	Event518 = 518,
	Event520 = 520,
	Event521 = 521,
	Event522 = 522,
	Event528 = 528,
	Event530 = 530,
	Event531 = 531,
	Event532 = 532,
	Event533 = 533,
	Event534 = 534,
	Event1025 = 1025,
}

/// <summary>
/// IDs of the context-menu commands (SelectionMenuCommand) in the same command set. CustomActionsList
/// also takes the IDs above its own (Message1280 + n) for the extra custom actions.
/// </summary>
enum WindowMessage
{
	Message273 = 273,
	Message275 = 275,
	Message285 = 285,
	Message288 = 288,
	Message297 = 297,
	Message298 = 298,
	Message300 = 300,
	Message302 = 302,
	Message1280 = 1280,
}

/// <summary>
/// IDs of the combo-box command pairs (PairedMenuCommands: the value command and its list command).
/// </summary>
enum InputCode
{
	Code768 = 768,
	Code769 = 769,
	Code770 = 770,
	Code771 = 771,
}
