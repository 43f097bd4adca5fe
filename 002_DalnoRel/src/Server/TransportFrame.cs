namespace DalnoRel.Server;

// A frame read from the transport: its kind and text payload.
public readonly record struct TransportFrame(TransportFrameKind Kind, string Text);
