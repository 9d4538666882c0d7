// Settings source of the Zencontrol driver, embedded as a resource and read as text.
// SOLNOTECVersion 1.0.0
[DefaultValue("False", UIInteraction.Hidden)]
