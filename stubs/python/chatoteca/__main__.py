"""STAND-IN for the Chatoteca engine, the Python program shipped beside the tray, which is not in
this repository. Run as `python -m chatoteca <data folder>`, it answers the tray and its windows
on http://127.0.0.1:8765/local/... and keeps its state in the data folder. Python's standard
library only.

What stands in for outside parts is read from <data folder>/ajustes.json on every request:
  "celular":    a folder standing in for the phone; once it is set the PC counts as linked, and
                its files are really copied into the library (the phone's WhatsApp copy).
  "contrasena": the account password (standing in for the sign-in service); without it every
                password is refused.
  "velocidad":  bytes per second the phone sends (0 or missing: as fast as the disk goes).
"""
import getpass
import http.server
import json
import os
import re
import shutil
import socket
import sys
import threading
import time

DIRECCION = ("127.0.0.1", 8765)
TROZO = 64 * 1024


def tamano(n):
    for unidad in ("bytes", "KB", "MB", "GB"):
        if n < 1024 or unidad == "GB":
            return ("%d %s" if unidad == "bytes" else "%.1f %s") % (n, unidad)
        n /= 1024.0


def archivos(carpeta):
    """Relative paths of every file below carpeta."""
    for raiz, _, nombres in os.walk(carpeta):
        for nombre in nombres:
            yield os.path.relpath(os.path.join(raiz, nombre), carpeta)


class Motor:
    def __init__(self, datos):
        self.datos = datos
        os.makedirs(datos, exist_ok=True)
        self.candado = threading.Lock()
        self.estado = self.leer("motor.json")
        self.estado.setdefault("biblioteca", os.path.join(datos, "biblioteca"))
        self.copia = None
        self.mudanza = {"activa": False, "hechos": 0, "total": 0, "mensaje": "", "error": ""}

    def leer(self, nombre):
        try:
            with open(os.path.join(self.datos, nombre), encoding="utf-8") as f:
                return json.load(f)
        except (OSError, ValueError):
            return {}

    def guardar(self):
        with open(os.path.join(self.datos, "motor.json"), "w", encoding="utf-8") as f:
            json.dump(self.estado, f)

    def celular(self):
        carpeta = self.leer("ajustes.json").get("celular") or ""
        return carpeta if os.path.isdir(carpeta) else ""

    # ----- /local/estado -----

    def estado_local(self):
        # The address the local network reaches this PC at: a UDP socket aimed at the broadcast
        # address picks the interface (connecting sends nothing).
        try:
            with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as s:
                s.setsockopt(socket.SOL_SOCKET, socket.SO_BROADCAST, 1)
                s.connect(("<broadcast>", 9))
                ip = s.getsockname()[0]
        except OSError:
            ip = ""
        return 200, {"vinculada": bool(self.celular()), "actualizacion": "", "ip": ip,
                     "pc": socket.gethostname(), "nombre": getpass.getuser()}

    # ----- la copia del celular: /local/avance -----

    def vigilar(self):
        while True:
            celular = self.celular()
            if celular and not self.mudanza["activa"]:
                biblioteca = self.estado["biblioteca"]
                faltan = [r for r in archivos(celular)
                          if not os.path.isfile(os.path.join(biblioteca, r))
                          or os.path.getsize(os.path.join(biblioteca, r)) != os.path.getsize(os.path.join(celular, r))]
                if faltan:
                    self.copiar(celular, biblioteca, sorted(faltan))
            time.sleep(1)

    def copiar(self, celular, biblioteca, faltan):
        c = {"archivos": len(faltan), "bytes": sum(os.path.getsize(os.path.join(celular, r)) for r in faltan),
             "hechos": 0, "copiados": 0, "actual": "", "inicio": time.time(), "noticia": time.time(),
             "terminado": ""}
        self.copia = c
        velocidad = self.leer("ajustes.json").get("velocidad") or 0
        try:
            for relativo in faltan:
                c["actual"] = relativo
                destino = os.path.join(biblioteca, relativo)
                os.makedirs(os.path.dirname(destino), exist_ok=True)
                with open(os.path.join(celular, relativo), "rb") as origen, open(destino, "wb") as f:
                    while True:
                        trozo = origen.read(min(TROZO, velocidad) if velocidad else TROZO)
                        if not trozo:
                            break
                        f.write(trozo)
                        c["copiados"] += len(trozo)
                        c["noticia"] = time.time()
                        if velocidad:
                            time.sleep(len(trozo) / velocidad)
                c["hechos"] += 1
            c["terminado"] = "Listo: %d archivos copiados (%s)" % (c["archivos"], tamano(c["copiados"]))
        except OSError as x:
            c["terminado"] = "Se cortó la copia: " + (x.strerror or str(x))
        c["actual"] = ""

    def avance(self):
        c = self.copia
        if c is None:
            return 200, {"hay": False, "activa": False}
        activa = not c["terminado"]
        pormil = c["copiados"] * 1000 // c["bytes"] if c["bytes"] else c["hechos"] * 1000 // c["archivos"]
        resto = c["bytes"] - c["copiados"]
        pasado = time.time() - c["inicio"]
        if not c["copiados"] or pasado < 1:
            tiempo = "Calculando cuánto falta…"
        else:
            segundos = resto * pasado / c["copiados"]
            tiempo = "Falta menos de un minuto" if segundos < 60 else "Faltan unos %d min" % round(segundos / 60)
        return 200, {"hay": True, "activa": activa, "pormil": pormil, "porcentaje": "%d%%" % (pormil // 10),
                     "linea": "%d de %d archivos" % (c["hechos"], c["archivos"]),
                     "ya": "%d archivos, %s" % (c["hechos"], tamano(c["copiados"])),
                     "falta": "%d archivos, %s" % (c["archivos"] - c["hechos"], tamano(resto)),
                     "detalle": c["actual"] and "Copiando " + c["actual"],
                     "titulo": "Copiando tu WhatsApp a esta computadora",
                     "fase": "Copiando tus chats y archivos", "tiempo": tiempo,
                     "sin_noticias": activa and time.time() - c["noticia"] > 10,
                     "terminado": c["terminado"]}

    # ----- /local/clave -----

    def clave(self, pedido):
        contrasena = self.leer("ajustes.json").get("contrasena")
        if not contrasena or pedido.get("contrasena") != contrasena:
            return 403, {"error": "La contraseña no es correcta."}
        nueva = re.sub(r"\s", "", pedido.get("clave") or "")
        if not nueva:
            return 200, {"clave": self.estado.get("clave", "")}
        if not re.fullmatch(r"[0-9]{64}", nueva):
            return 400, {"error": "La clave debe tener 64 dígitos (solo números)."}
        with self.candado:
            self.estado["clave"] = nueva
            self.guardar()
        return 200, {"clave": nueva}

    # ----- /local/mover -----

    def mover_estado(self):
        return 200, dict(self.mudanza, carpeta=self.estado["biblioteca"])

    def mover(self, pedido):
        destino = pedido.get("destino") or ""
        antes = os.path.realpath(self.estado["biblioteca"])
        nueva = os.path.join(destino, "Chatoteca")
        if self.mudanza["activa"] or (self.copia and not self.copia["terminado"]):
            return 409, {"error": "Espera: Chatoteca está copiando o moviendo tu biblioteca."}
        if not os.path.isdir(destino):
            return 400, {"error": "No encuentro esa carpeta."}
        if os.path.realpath(nueva) == antes or os.path.realpath(nueva).startswith(antes + os.sep):
            return 400, {"error": "Tu biblioteca ya está en esa carpeta."}
        if os.path.isdir(nueva) and os.listdir(nueva):
            return 400, {"error": "Ya hay una carpeta «Chatoteca» con archivos en " + destino + "."}
        self.mudanza = {"activa": True, "hechos": 0, "total": 0, "error": "",
                        "mensaje": "Moviendo tu biblioteca a " + nueva}
        threading.Thread(target=self.mudar, args=(antes, nueva), daemon=True).start()
        return self.mover_estado()

    def mudar(self, antes, nueva):
        m = self.mudanza
        try:
            lista = list(archivos(antes)) if os.path.isdir(antes) else []
            m["total"] = len(lista)
            os.makedirs(nueva, exist_ok=True)
            for relativo in lista:
                os.makedirs(os.path.dirname(os.path.join(nueva, relativo)), exist_ok=True)
                shutil.copy2(os.path.join(antes, relativo), os.path.join(nueva, relativo))
                m["hechos"] += 1
            for relativo in lista:
                with open(os.path.join(antes, relativo), "rb") as a, open(os.path.join(nueva, relativo), "rb") as b:
                    while True:
                        trozo = a.read(TROZO)
                        if trozo != b.read(TROZO):
                            raise OSError("«%s» no quedó igual" % relativo)
                        if not trozo:
                            break
            with self.candado:
                self.estado["biblioteca"] = nueva
                self.guardar()
            shutil.rmtree(antes, ignore_errors=True)
            m["mensaje"] = "Listo: tu biblioteca ahora está en " + nueva
        except OSError as x:
            m["mensaje"] = "No se pudo mover tu biblioteca: " + (x.strerror or str(x))
        m["activa"] = False


def servir(motor):
    class Pedido(http.server.BaseHTTPRequestHandler):
        def responder(self, codigo, datos):
            cuerpo = json.dumps(datos).encode("utf-8")
            self.send_response(codigo)
            self.send_header("Content-Type", "application/json; charset=utf-8")
            self.send_header("Content-Length", str(len(cuerpo)))
            self.end_headers()
            self.wfile.write(cuerpo)

        def do_GET(self):
            rutas = {"/local/estado": motor.estado_local, "/local/avance": motor.avance,
                     "/local/mover": motor.mover_estado}
            self.responder(*rutas[self.path]()) if self.path in rutas else self.responder(404, {"error": "No existe."})

        def do_POST(self):
            largo = int(self.headers.get("Content-Length") or 0)
            try:
                pedido = json.loads(self.rfile.read(largo).decode("utf-8") or "{}")
            except ValueError:
                return self.responder(400, {"error": "No entendí el pedido."})
            if self.path == "/local/salir":
                self.responder(200, {"ok": True})
                threading.Thread(target=servidor.shutdown).start()
            elif self.path in ("/local/clave", "/local/mover"):
                self.responder(*(motor.clave if self.path == "/local/clave" else motor.mover)(pedido))
            else:
                self.responder(404, {"error": "No existe."})

        def log_message(self, *_):
            pass

    servidor = http.server.ThreadingHTTPServer(DIRECCION, Pedido)
    threading.Thread(target=motor.vigilar, daemon=True).start()
    servidor.serve_forever()


if __name__ == "__main__":
    servir(Motor(sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.expanduser("~"), "Chatoteca")))
