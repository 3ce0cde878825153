/*
 * Builds ONNX model files by hand from the protobuf classes. Write assembles a graph from inputs,
 * one output, constant initializers and nodes, and saves it as a serialised ModelProto. Input and
 * Output give float tensor descriptions whose dimensions are fixed numbers or, when passed as
 * strings, named symbolic dimensions; Const makes float initializers, Node wires named values
 * together, and Int and Ints build node attributes. Nodes refer to inputs, constants and each
 * other only by string name, so every name a node reads must be a graph input, a constant or the
 * output of another node.
 */
using Google.Protobuf;
using Onnx;

namespace AIImageFix.Tests;

/// <summary>
/// Writes tiny ONNX models with the input and output layouts of the real ones (NCHW float32 RGB),
/// simple enough that their output can be worked out by hand.
/// </summary>
internal static class TinyModels
{
    /// <summary>birefnet.onnx: [1,3,1024,1024] ImageNet-normalised in, [1,1,H,W] logits out: 10 x the channel mean, so bright pixels are foreground.</summary>
    public static void BiRefNet(string path) => Write(path,
        new[] { Input("input", 1, 3, 1024, 1024) }, Output("output", 1, 1, 1024, 1024),
        new[] { Const("ten", 10f) },
        Node("ReduceMean", new[] { "input" }, "mean", Ints("axes", 1), Int("keepdims", 1)),
        Node("Mul", new[] { "mean", "ten" }, "output"));

    /// <summary>depth_anything_v2.onnx: [1,3,518,518] in, [1,H,W] out: brightness as nearness.</summary>
    public static void Depth(string path) => Write(path,
        new[] { Input("image", 1, 3, 518, 518) }, Output("depth", 1, 518, 518),
        Array.Empty<TensorProto>(),
        Node("ReduceMean", new[] { "image" }, "depth", Ints("axes", 1), Int("keepdims", 0)));

    /// <summary>lama.onnx: image [1,3,512,512] in 0..1 and mask [1,1,512,512]; out 0..255 with the masked pixels filled green.</summary>
    public static void Lama(string path) => Write(path,
        new[] { Input("image", 1, 3, 512, 512), Input("mask", 1, 1, 512, 512) }, Output("output", 1, 3, 512, 512),
        new[] { Const("scale", 255f), Const("one", 1f), Const("green", new long[] { 1, 3, 1, 1 }, 0f, 255f, 0f) },
        Node("Mul", new[] { "image", "scale" }, "pixels"),
        Node("Sub", new[] { "one", "mask" }, "keep"),
        Node("Mul", new[] { "pixels", "keep" }, "kept"),
        Node("Mul", new[] { "green", "mask" }, "fill"),
        Node("Add", new[] { "kept", "fill" }, "output"));

    /// <summary>deblur.onnx: [1,3,H,W] in 0..1 (dynamic size), out the same: 1 - x, so the result can be checked.</summary>
    public static void Deblur(string path) => Write(path,
        new[] { Input("input", 1, 3, "height", "width") }, Output("output", 1, 3, "height", "width"),
        new[] { Const("one", 1f) },
        Node("Sub", new[] { "one", "input" }, "output"));

    private static void Write(string path, ValueInfoProto[] inputs, ValueInfoProto output, TensorProto[] constants, params NodeProto[] nodes)
    {
        // The graph name is only a label; values are matched by their own names.
        var graph = new GraphProto { Name = "tiny" };
        graph.Input.AddRange(inputs);
        graph.Output.Add(output);
        graph.Initializer.AddRange(constants);
        graph.Node.AddRange(nodes);
        var model = new ModelProto { IrVersion = 8, Graph = graph };
        // Opset 13 from the default domain; at this opset ReduceMean takes axes as an attribute,
        // which BiRefNet and Depth pass with Ints.
        model.OpsetImport.Add(new OperatorSetIdProto { Version = 13 });
        // Writes the serialised bytes, replacing any file already at path.
        File.WriteAllBytes(path, model.ToByteArray());
    }

    /// <summary>
    /// Graph inputs and outputs use the same ValueInfoProto form, so Input just forwards to Output.
    /// </summary>
    private static ValueInfoProto Input(string name, params object[] dims) => Output(name, dims);

    private static ValueInfoProto Output(string name, params object[] dims)
    {
        var shape = new TensorShapeProto();
        foreach (var d in dims)
            shape.Dim.Add(d is string p ? new TensorShapeProto.Types.Dimension { DimParam = p } : new TensorShapeProto.Types.Dimension { DimValue = Convert.ToInt64(d) });
        return new ValueInfoProto
        {
            Name = name,
            Type = new TypeProto { TensorType = new TypeProto.Types.Tensor { ElemType = (int)TensorProto.Types.DataType.Float, Shape = shape } }
        };
    }

    /// <summary>
    /// A scalar has no dims, and ONNX broadcasting applies it to every element; for example,
    /// Sub(one, input) gives 1 − x for each value.
    /// </summary>
    private static TensorProto Const(string name, float value) => Const(name, Array.Empty<long>(), value);

    private static TensorProto Const(string name, long[] dims, params float[] values)
    {
        var t = new TensorProto { Name = name, DataType = (int)TensorProto.Types.DataType.Float };
        t.Dims.AddRange(dims);
        // Values fill FloatData in order, so green, with dims [1,3,1,1], holds 0, 255, 0 for R, G,
        // B.
        t.FloatData.AddRange(values);
        return t;
    }

    private static NodeProto Node(string op, string[] inputs, string output, params AttributeProto[] attributes)
    {
        // The node name joins output and op, so it is unique as long as each output name is
        // produced once.
        var node = new NodeProto { OpType = op, Name = output + "_" + op };
        node.Input.AddRange(inputs);
        node.Output.Add(output);
        node.Attribute.AddRange(attributes);
        return node;
    }

    private static AttributeProto Int(string name, long value) => new() { Name = name, Type = AttributeProto.Types.AttributeType.Int, I = value };

    private static AttributeProto Ints(string name, params long[] values)
    {
        var a = new AttributeProto { Name = name, Type = AttributeProto.Types.AttributeType.Ints };
        a.Ints.AddRange(values);
        return a;
    }
}
