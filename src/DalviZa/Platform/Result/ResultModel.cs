/*
 * The reply of an operation: whether it succeeded, a message, and the data. Serialised by
 * Newtonsoft as {"Successful":…,"Msg":…,"Data":…}.
 */
namespace DalviZa.Platform.Result;

public interface IResultModel
{
    bool Successful { get; }

    string Msg { get; }
}

public interface IResultModel<T> : IResultModel
{
    T Data { get; }
}

public class ResultModel<T> : IResultModel<T>
{
    public bool Successful { get; set; }

    public string Msg { get; set; }

    public T Data { get; set; }
}

public static class ResultModel
{
    public static IResultModel<T> Success<T>(T data) => new ResultModel<T> { Successful = true, Data = data };

    public static IResultModel Failed(string msg) => Failed<object>(msg);

    public static IResultModel<T> Failed<T>(string msg, T data = default) =>
        new ResultModel<T> { Successful = false, Msg = msg, Data = data };
}
