# Stand-in for the flask_cors package, which moto_server imports but this machine lacks.
def CORS(app, *args, **kwargs): return app
