#!/usr/bin/env python3
"""Stand-in for a GSM modem (a device, not rebuilt here).

It opens a pseudo-terminal, links its slave at PORT and answers there the AT commands that the SMS
server sends, as a modem in PDU mode would. Usage: modem.py PORT IMSI
Typed on standard input, one a line:
  sms <from> <text>   an SMS-DELIVER arrives (+CMT, or stored and announced with +CMTI)
  call <from>         an incoming call (RING, and +CLIP when AT+CLIP=1)
  ussd <text>         a USSD message (+CUSD)
It prints what the server made it do: SENT <to> <text>, DIAL <number>, HANGUP.
"""
import os, select, signal, sys, time, tty

BASIC = ("@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\x1bÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?"
         "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà")
EXTENSION = dict(zip("\f^{}\\[~]|€", [0x0A, 0x14, 0x28, 0x29, 0x2F, 0x3C, 0x3D, 0x3E, 0x40, 0x65]))


def gsm7_codes(text):
    codes = []
    for c in text:
        if c in BASIC:
            codes.append(BASIC.index(c))
        elif c in EXTENSION:
            codes += [0x1B, EXTENSION[c]]
        else:
            return None
    return codes


def pack7(codes):
    bits = sum(c << (7 * i) for i, c in enumerate(codes))
    return bits.to_bytes((len(codes) * 7 + 7) // 8, 'little')


def unpack7(data, count, skip=0):
    bits = int.from_bytes(data, 'little')
    text, escape = '', False
    for i in range(skip, count):
        c = (bits >> (7 * i)) & 0x7F
        if escape:
            text += {v: k for k, v in EXTENSION.items()}.get(c, ' ')
            escape = False
        elif c == 0x1B:
            escape = True
        else:
            text += BASIC[c]
    return text


def semi_octets(digits):
    digits += 'F' * (len(digits) % 2)
    return bytes(int(digits[i + 1] + digits[i], 16) for i in range(0, len(digits), 2))


def read_semi_octets(data, count):
    return ''.join('0123456789*#abc'[(data[i // 2] >> (4 * (i % 2))) & 0xF] for i in range(count))


def deliver_pdu(sender, text):
    """SMS-DELIVER with an empty service centre; returns (hex, TPDU length)."""
    if sender.lstrip('+').isdigit():
        digits = sender.lstrip('+')
        address = bytes([len(digits), 0x91 if sender.startswith('+') else 0x81]) + semi_octets(digits)
    else:
        codes = gsm7_codes(sender) or []
        address = bytes([(len(codes) * 7 + 3) // 4, 0xD0]) + pack7(codes)
    codes = gsm7_codes(text)
    if codes is None:
        dcs, body, udl = 0x08, text.encode('utf-16-be'), len(text.encode('utf-16-be'))
    else:
        dcs, body, udl = 0x00, pack7(codes), len(codes)
    stamp = semi_octets(time.strftime('%y%m%d%H%M%S') + '00')
    tpdu = bytes([0x04]) + address + bytes([0x00, dcs]) + stamp + bytes([udl]) + body
    return '00' + tpdu.hex().upper(), len(tpdu)


def decode_submit(hexpdu):
    """Returns (destination, text) of an SMS-SUBMIT PDU preceded by its service centre."""
    pdu = bytes.fromhex(hexpdu)
    pos = pdu[0] + 1
    first = pdu[pos]
    digits, toa = pdu[pos + 2], pdu[pos + 3]
    pos += 4
    number = ('+' if toa & 0x70 == 0x10 else '') + read_semi_octets(pdu[pos:], digits)
    pos += (digits + 1) // 2
    dcs = pdu[pos + 1]
    pos += 2 + {0: 0, 2: 1}.get((first >> 3) & 3, 7)
    udl, ud = pdu[pos], pdu[pos + 1:]
    header = ud[0] + 1 if first & 0x40 else 0
    if dcs & 0x0C == 0x08:
        return number, ud[header:udl].decode('utf-16-be')
    return number, unpack7(ud, udl, (header * 8 + 6) // 7)


class Modem:
    def __init__(self, port, imsi):
        self.port, self.imsi = port, imsi
        self.master, self.slave = os.openpty()
        tty.setraw(self.slave)
        if os.path.lexists(port):
            os.unlink(port)
        os.symlink(os.ttyname(self.slave), port)
        self.buffer, self.typed, self.pdu_length = '', '', None
        self.mt, self.clip, self.creg = 0, 0, 0
        self.stored, self.next_index, self.reference = {}, 1, 0

    def write(self, *lines):
        os.write(self.master, ''.join('\r\n%s\r\n' % l for l in lines).encode())

    def answer(self, command):
        up = command.upper()
        if up == 'AT+CIMI':
            return self.write(self.imsi, 'OK')
        if up == 'AT+CGSN':
            return self.write('35' + self.imsi[-13:].rjust(13, '0'), 'OK')
        if up == 'AT+CGMM':
            return self.write('STANDIN GSM MODEM', 'OK')
        if up == 'AT+CREG?':
            return self.write('+CREG: %d,1' % self.creg, 'OK')
        if up.startswith('AT+CREG='):
            self.creg = int(up[8:])
        elif up.startswith('AT+CNMI='):
            self.mt = int(up[8:].split(',')[1])
        elif up.startswith('AT+CLIP='):
            self.clip = int(up[8:])
        elif up.startswith('AT+CMGS='):
            self.pdu_length = int(up[8:])
            return os.write(self.master, b'\r\n> ')
        elif up.startswith('AT+CMGL'):
            lines = []
            for index, (pdu, length) in sorted(self.stored.items()):
                lines += ['+CMGL: %d,1,,%d' % (index, length), pdu]
            return self.write(*lines, 'OK')
        elif up.startswith('AT+CMGD='):
            self.stored.pop(int(up[8:]), None)
        elif up.startswith('ATD'):
            print('DIAL', command[3:].rstrip(';'), flush=True)
        elif up == 'ATH':
            print('HANGUP', flush=True)
        self.write('OK')

    def from_server(self, data):
        self.buffer += data.decode('latin-1')
        while True:
            if self.pdu_length is not None:
                if '\x1a' not in self.buffer:
                    return
                pdu, self.buffer = self.buffer.split('\x1a', 1)
                self.pdu_length = None
                print('SENT %s %s' % decode_submit(pdu.strip()), flush=True)
                self.reference = (self.reference + 1) % 256
                self.write('+CMGS: %d' % self.reference, 'OK')
            elif '\r' in self.buffer:
                command, self.buffer = self.buffer.split('\r', 1)
                if command.strip():
                    self.answer(command.strip())
            else:
                return

    def from_user(self, line):
        verb, _, rest = line.strip().partition(' ')
        if verb == 'sms':
            sender, _, text = rest.partition(' ')
            pdu, length = deliver_pdu(sender, text)
            if self.mt == 2:
                self.write('+CMT: ,%d' % length, pdu)
            else:
                index, self.next_index = self.next_index, self.next_index + 1
                self.stored[index] = (pdu, length)
                if self.mt == 1:
                    self.write('+CMTI: "SM",%d' % index)
        elif verb == 'call':
            self.write('RING')
            if self.clip:
                self.write('+CLIP: "%s",%d' % (rest, 145 if rest.startswith('+') else 129))
        elif verb == 'ussd':
            self.write('+CUSD: 0,"%s",15' % rest)

    def run(self):
        print('READY', self.port, flush=True)
        inputs = [self.master, sys.stdin]
        while True:
            for source in select.select(inputs, [], [])[0]:
                if source is sys.stdin:
                    # os.read, not readline: lines typed together all arrive at once
                    data = os.read(sys.stdin.fileno(), 4096).decode()
                    if not data:
                        inputs.remove(sys.stdin)
                    self.typed += data
                    while '\n' in self.typed:
                        line, self.typed = self.typed.split('\n', 1)
                        self.from_user(line)
                else:
                    self.from_server(os.read(self.master, 4096))


if __name__ == '__main__':
    modem = Modem(sys.argv[1], sys.argv[2])
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        modem.run()
    finally:
        os.unlink(modem.port)
